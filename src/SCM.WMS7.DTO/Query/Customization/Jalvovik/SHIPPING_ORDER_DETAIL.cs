namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    /// <summary>The names of shipping_order_detail columns that YYService uses as search-condition fields (ConditionItem.Field); not a row: nothing maps or fills it.</summary>
    public static class SHIPPING_ORDER_DETAIL
    {
        public const string P_LINE_ID = "LINE_ID";
        public const string P_SHIPPING_ORDER_ID = "SHIPPING_ORDER_ID";
    }
}
