namespace SCM.WMS7.Service.WES
{
    public class BusinessSystem
    {
    }
}
