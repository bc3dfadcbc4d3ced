// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.Model), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.Model
{
    public class ConditionItem
    {
    }
}
