// Stand-in for the maker's framework (Quantum.FrameWorkCore.Metadata), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Metadata
{
    public class CartonRuleAnalysisOperationDesc
    {
    }
}
