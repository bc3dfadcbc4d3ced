// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.QtBarStandard), which can't be had: one step of an order's status bar (order, status text, who, when).
namespace Quantum.FrameWorkCore.WebUI.QtBarStandard
{
    public class StatusBarPara
    {
        public int sort { get; set; }
        public string status { get; set; }
        public string by { get; set; }
        public string date { get; set; }
        public string showdate { get; set; }
    }
}
