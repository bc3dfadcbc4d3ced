namespace SCM.WMS7.Service.Common.ApplicationService.Service
{
    public class TaskDispatchRuleService
    {
    }
}
