namespace SCM.WMS7.Service.Resource
{
    public class SELECT_REPREN
    {
    }
}
