// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.ModelIncludeQuery), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.ModelIncludeQuery
{
    public class PickDetailGrpSkuLotLocQuery
    {
    }
}
