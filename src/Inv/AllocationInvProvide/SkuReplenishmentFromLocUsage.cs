namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    public static class SkuReplenishmentFromLocUsage
    {
    }
}
