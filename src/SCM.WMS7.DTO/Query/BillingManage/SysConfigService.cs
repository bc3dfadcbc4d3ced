namespace SCM.WMS7.DTO.Query.BillingManage
{
    public static class SysConfigService
    {
    }
}
