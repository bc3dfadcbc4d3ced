namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    public static class AllocateRuleInvFilterLimit
    {
    }
}
