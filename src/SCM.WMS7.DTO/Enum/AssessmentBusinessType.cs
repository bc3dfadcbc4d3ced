namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The business (order kind) a warehouse KPI rule assesses (wh_kpi_rule.BUSINESS_TYPE); one per
    /// KPI data source repository, its name giving the order table (ShippingOrder -> shipping_order).</summary>
    public enum AssessmentBusinessType
    {
        Receipt,
        ShippingOrder,
        VasOrder,
        InvCount,
        AssemblyOrder,
        DisassemblyOrder,
    }
}
