namespace SCM.WMS7.Service.Common.LogEx
{
    public class LogWarning
    {
    }
}
