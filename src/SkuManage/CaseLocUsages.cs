using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.SkuManage
{
    /// <summary>The location usages that take case stock (a replenishment route's TO_LOC_USAGE).</summary>
    public static class CaseLocUsages
    {
        private static readonly string[] Usages = { SkuReplenishmentToLocUsage.CaseLoc, SkuReplenishmentToLocUsage.CasePieceLoc };

        public static bool Contains(string locUsage) => Usages.Contains(locUsage);
    }
}
