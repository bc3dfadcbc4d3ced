/*
 * Holds SKU replenishment location usage codes as strings, each equal to its member name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class SkuReplenishmentToLocUsage
    {
        public const string CaseLoc = "CaseLoc";
        public const string CasePieceLoc = "CasePieceLoc";
        public const string DPieceLoc = "DPieceLoc";
        public const string PieceLoc = "PieceLoc";
    }
}
