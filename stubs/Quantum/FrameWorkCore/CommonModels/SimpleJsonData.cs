// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: a success flag with a message, as remote calls answer.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class SimpleJsonData
    {
        public bool Flag { get; set; }
        public string Msg { get; set; }
    }
}
