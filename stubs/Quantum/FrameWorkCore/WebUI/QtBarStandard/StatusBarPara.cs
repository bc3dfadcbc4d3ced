// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.QtBarStandard), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.WebUI.QtBarStandard
{
    public class StatusBarPara
    {
    }
}
