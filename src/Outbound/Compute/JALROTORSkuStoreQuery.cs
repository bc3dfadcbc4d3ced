namespace SCM.WMS7.Service.Outbound.Compute
{
    public static class JALROTORSkuStoreQuery
    {
    }
}
