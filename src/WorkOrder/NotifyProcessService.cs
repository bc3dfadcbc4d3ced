namespace SCM.WMS7.Service.WorkOrder
{
    public class NotifyProcessService
    {
    }
}
