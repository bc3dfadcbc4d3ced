namespace SCM.WMS7.Proxy.ApiClientEx
{
    public class CoreQuery
    {
    }
}
