// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.Udf), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.Udf
{
    public static class UdfRecordSet
    {
    }
}
