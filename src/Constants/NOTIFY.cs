namespace SCM.WMS7.Service.Constants
{
    public class NOTIFY
    {
    }
}
