using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.SkuManage
{
    /// <summary>The location usages that take piece stock (a replenishment route's TO_LOC_USAGE).</summary>
    public static class PieceLocUsages
    {
        private static readonly string[] Usages = { SkuReplenishmentToLocUsage.PieceLoc, SkuReplenishmentToLocUsage.CasePieceLoc, SkuReplenishmentToLocUsage.DPieceLoc };

        public static bool Contains(string locUsage) => Usages.Contains(locUsage);
    }
}
