// Stand-in for the maker's framework (Quantum.FrameWorkCore.UI.DynamicUI.Grid.EasyUI), which can't be had: one step of a status bar with a start and an end time.
namespace Quantum.FrameWorkCore.UI.DynamicUI.Grid.EasyUI
{
    public class StrongStatusBarPara
    {
        public int sort { get; set; }
        public string status { get; set; }
        public string by { get; set; }
        public string date { get; set; }
        public string showstartdate { get; set; }
        public string showenddate { get; set; }
    }
}
