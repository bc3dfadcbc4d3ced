// Stand-in for another system of the suite (SCM.Contract.Mobile.IService.Proxy), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Mobile.IService.Proxy
{
    public static class DriverServiceProxy
    {
    }
}
