namespace SCM.WMS7.Service.Proxy
{
    public class ServiceClient
    {
    }
}
