namespace SCM.WMS7.Service.Common.Remote.Dashboard
{
    public class ServiceLocation
    {
    }
}
