namespace SCM.WMS7.Service.Tools.Common
{
    public class CacheLocInfo
    {
    }
}
