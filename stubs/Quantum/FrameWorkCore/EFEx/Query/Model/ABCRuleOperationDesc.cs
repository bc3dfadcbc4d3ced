// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.Query.Model), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.Query.Model
{
    public class ABCRuleOperationDesc
    {
    }
}
