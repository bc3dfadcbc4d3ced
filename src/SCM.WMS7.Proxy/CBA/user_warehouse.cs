namespace SCM.WMS7.Proxy.CBA
{
    public class user_warehouse
    {
    }
}
