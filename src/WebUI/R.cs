namespace SCM.WMS7.Service.WebUI
{
    public class R
    {
    }
}
