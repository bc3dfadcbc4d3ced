// Stand-in for another system of the suite (SCM.Contract.Cloud.IService.Proxy), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Cloud.IService.Proxy
{
    public static class TenantServiceProxy
    {
    }
}
