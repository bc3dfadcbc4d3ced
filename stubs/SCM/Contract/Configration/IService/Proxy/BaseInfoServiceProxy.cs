// Stand-in for another system of the suite (SCM.Contract.Configration.IService.Proxy), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Configration.IService.Proxy
{
    public static class BaseInfoServiceProxy
    {
    }
}
