namespace SCM.WMS7.Service.TallyWorkOrderService
{
    public class TallyWorkPackingPlanService
    {
    }
}
