namespace SCM.WMS7.Service.OutBoundCore
{
    public class OutBoundCore
    {
    }
}
