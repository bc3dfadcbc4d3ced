// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.UDF), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.WebUI.UDF
{
    public class UdfDisplayForEdit
    {
    }
}
