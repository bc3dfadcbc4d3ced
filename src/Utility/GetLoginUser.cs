namespace SCM.WMS7.Service.Utility
{
    public class GetLoginUser
    {
    }
}
