// Stand-in for another system of the suite (SCM.Contract.RoleManage.IService.Proxy), which can't be had: declared from its uses in src/.
namespace SCM.Contract.RoleManage.IService.Proxy
{
    public static class WareHouseServiceProxy
    {
    }
}
