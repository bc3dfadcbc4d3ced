namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    /// <summary>The names of shipping_stockup_detail columns that YYService uses as search-condition fields (ConditionItem.Field); not a row: nothing maps or fills it.</summary>
    public static class SHIPPING_STOCKUP_DETAIL
    {
        public const string P_DESIGNATE_BY = "DESIGNATE_BY";
    }
}
