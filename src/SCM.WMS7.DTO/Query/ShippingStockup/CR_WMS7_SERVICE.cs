namespace SCM.WMS7.DTO.Query.ShippingStockup
{
    public static class CR_WMS7_SERVICE
    {
    }
}
