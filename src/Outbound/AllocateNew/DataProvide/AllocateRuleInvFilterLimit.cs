namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    /// <summary>The limits of an allocation inventory filter (FILTER_LIMIT lists their ordinal codes).</summary>
    public enum AllocateRuleInvFilterLimit
    {
        商品数过滤,
    }
}
