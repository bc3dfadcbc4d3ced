namespace SCM.WMS7.Service.Tools
{
    public class SaveDelegate
    {
    }
}
