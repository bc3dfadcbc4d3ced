namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO
{
    public static class AllocateRuleAllocateOrderDiffQtyFilter
    {
    }
}
