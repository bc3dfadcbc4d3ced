namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public static class SHIPPING_ORDER_DETAIL
    {
        public const string P_LINE_ID = "LINE_ID";
        public const string P_SHIPPING_ORDER_ID = "SHIPPING_ORDER_ID";
    }
}
