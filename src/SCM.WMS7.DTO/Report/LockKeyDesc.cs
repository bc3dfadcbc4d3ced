/*
 * Holds two string constants, each equal to its own name; because they are const, their values are
 * compiled into every caller.
 */
namespace SCM.WMS7.DTO.Report
{
    public static class LockKeyDesc
    {
        public const string CreateSkuPieceLocOptimizeAdjDetail = "CreateSkuPieceLocOptimizeAdjDetail";
        public const string ABCAnalysisCreate = "ABCAnalysisCreate";
    }
}
