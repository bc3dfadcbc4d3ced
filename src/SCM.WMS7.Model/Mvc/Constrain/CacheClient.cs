namespace SCM.WMS7.Model.Mvc.Constrain
{
    public class CacheClient
    {
    }
}
