namespace SCM.WMS7.Service.Logger
{
    public class LogMessage
    {
    }
}
