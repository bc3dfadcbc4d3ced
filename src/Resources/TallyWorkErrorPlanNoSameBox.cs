namespace SCM.WMS7.Service.Resources
{
    public class TallyWorkErrorPlanNoSameBox
    {
    }
}
