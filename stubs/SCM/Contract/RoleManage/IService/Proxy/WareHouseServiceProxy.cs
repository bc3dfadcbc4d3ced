// Stand-in for another system of the suite: the role-manage service's warehouse proxy
// (SCM.Contract.RoleManage.IService.Proxy), which can't be had. It answers from the warehouses that the
// host's settings list (SCM.StandIns.SuiteSettings).
using SCM.RoleManage.DTO;
using SCM.StandIns;

namespace SCM.Contract.RoleManage.IService.Proxy
{
    public class WareHouseServiceProxy
    {
        private static readonly WareHouseServiceProxy Instance = new WareHouseServiceProxy();

        public static WareHouseServiceProxy GetInstance()
        {
            return Instance;
        }

        /// <summary>The configuration of the warehouse with this suite-wide id; null when none is listed.</summary>
        public WHConfigQueryDTO GetWHConfigByWHGID(string whGid)
        {
            return SuiteSettings.FindWarehouse(whGid);
        }
    }
}
