namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public static class SHIPPING_ORDER_DETAIL
    {
    }
}
