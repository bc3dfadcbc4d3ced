namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>The location usage a replenishment takes stock from (FROM_LOC_USAGE), as SkuReplenishmentToLocUsage names them.</summary>
    public static class SkuReplenishmentFromLocUsage
    {
        public const string StorageLoc = "StorageLoc";
        public const string CaseLoc = "CaseLoc";
    }
}
