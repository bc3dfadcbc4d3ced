// Stand-in for another system of the suite (SCM.Contract.Common, the suite's shared helpers), which can't be
// had: the session's warehouse, answered from the signed-in user (Quantum UserContext) and the warehouses
// that the host's settings list (SCM.StandIns.SuiteSettings).
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.StandIns;

namespace SCM.Contract.Common
{
    public static class CommonHelper
    {
        /// <summary>
        /// The warehouse the signed-in user works in (its WHID holds the WH_GID), else the user's first listed
        /// warehouse; null when there is no user or no such warehouse.
        /// </summary>
        public static DTO_WMS_WAREHOUSE_INFO GetWarehouseFromSession()
        {
            var login = UserContext.GetLoginUser();
            if (login == null)
                return null;
            var wh = SuiteSettings.FindWarehouse(login.WHID)
                     ?? SuiteSettings.WarehousesOf(SuiteSettings.FindUser(login.UserID)).FirstOrDefault();
            if (wh == null)
                return null;
            var info = ObjectCopy.To<DTO_WMS_WAREHOUSE_INFO>(wh);
            ObjectCopy.Into(new { IS_DEFAULT = "Y" }, info);
            return info;
        }
    }
}
