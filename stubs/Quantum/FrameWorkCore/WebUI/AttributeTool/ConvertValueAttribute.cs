// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    public class ConvertValueAttribute
    {
    }
}
