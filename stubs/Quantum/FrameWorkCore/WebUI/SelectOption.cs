// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: one option of a drop-down.
namespace Quantum.FrameWorkCore.WebUI
{
    public class SelectOption
    {
        public string KeyA { get; set; }
        public string text { get; set; }
        public string Value { get; set; }
    }
}
