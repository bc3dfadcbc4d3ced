namespace SCM.WMS7.Proxy.ApiDataDTO
{
    public class BatchArgs
    {
    }
}
