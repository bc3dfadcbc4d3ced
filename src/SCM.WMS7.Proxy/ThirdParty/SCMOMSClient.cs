namespace SCM.WMS7.Proxy.ThirdParty
{
    public static class SCMOMSClient
    {
    }
}
