namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public static class SHIPPING_STOCKUP_DETAIL
    {
        public const string P_DESIGNATE_BY = "DESIGNATE_BY";
    }
}
