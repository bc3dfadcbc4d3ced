// Stand-in for the maker's framework (Quantum.FrameWorkCore.UI.DynamicUI.Grid.EasyUI), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.UI.DynamicUI.Grid.EasyUI
{
    public class StrongStatusBarPara
    {
    }
}
