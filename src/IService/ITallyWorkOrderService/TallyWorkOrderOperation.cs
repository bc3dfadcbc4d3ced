namespace SCM.WMS7.Service.IService.ITallyWorkOrderService
{
    public static class TallyWorkOrderOperation
    {
    }
}
