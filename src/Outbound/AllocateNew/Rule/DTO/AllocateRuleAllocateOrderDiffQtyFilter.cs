namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO
{
    /// <summary>Which order quantity differences an allocation filter compares.</summary>
    public enum AllocateRuleAllocateOrderDiffQtyFilter
    {
        三者,
    }
}
