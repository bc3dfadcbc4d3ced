namespace SCM.WMS7.Service.Utility
{
    public class SESSION_ID_WHGID
    {
    }
}
