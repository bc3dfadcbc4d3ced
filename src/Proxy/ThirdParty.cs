namespace SCM.WMS7.Service.Proxy
{
    public static class ThirdParty
    {
    }
}
