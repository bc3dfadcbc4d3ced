// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
// One warehouse's configuration as the role-manage service gives it; the stand-ins read these from the host's
// settings (SCM.StandIns.SuiteSettings, section "Suite:Warehouses").
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.UserSession;
using SCM.StandIns;

namespace SCM.RoleManage.DTO
{
    public class WHConfigQueryDTO
    {
        /// <summary>
        /// The warehouse the signed-in user works in (its WHID holds the WH_GID), else the user's first listed
        /// warehouse; null when there is no user or no such warehouse.
        /// </summary>
        public static WHConfigQueryDTO Current
        {
            get
            {
                var login = UserContext.GetLoginUser();
                if (login == null)
                    return null;
                return SuiteSettings.FindWarehouse(login.WHID)
                       ?? SuiteSettings.WarehousesOf(SuiteSettings.FindUser(login.UserID)).FirstOrDefault();
            }
        }

        /// <summary>
        /// The warehouse as the id the string overloads take (its suite-wide WH_GID, which they look the
        /// configuration up by); null for no warehouse.
        /// </summary>
        public static implicit operator string(WHConfigQueryDTO wh)
        {
            return wh?.WH_GID;
        }

        /// <summary>Whether stock of a locked lot is kept from use ("Lock"); null when the warehouse does not say.</summary>
        public string WH_IS_USE_LOT_LOCK { get; set; }
        public bool MQ_SWITCH { get; set; }
        public string CustomerId { get; set; }
        public string WH { get; set; }
        public string STORE_ID { get; set; }
        public string OwnerId { get; set; }
        public string WH_GID { get; set; }
        public string WH_NAME { get; set; }
        public string WH_ID { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string WHCONFIGUDF3 { get; set; }
        public string ADDRESS { get; set; }
        public string CITY { get; set; }
        public string CONTACT { get; set; }
        public string PHONE { get; set; }
        public string COUNTRY { get; set; }
        public string BOROUGH { get; set; }
        public string PROVINCE { get; set; }
        public string LOCATION_ID { get; set; }
        public string WH_DATABASE_TYPE { get; set; }
        public string WH_DATABASE { get; set; }
        public string COMPANY_ID { get; set; }
        public decimal? THREAD_COUNT { get; set; }
        public string WH_SERVER { get; set; }
        public string WH_DB_LOGIN_ID { get; set; }
        public string WH_DB_LOGIN_PWD { get; set; }
        public string WH_DB_PORT { get; set; }
        public string WH_DB_CHARACTERSET { get; set; }
        public string WH_ICON { get; set; }
        public string SHOW_TIME_ZONE { get; set; }
        public string WHId { get; set; }
        public List<WHConfigListQueryDTO> WhConfigList { get; set; }
        public string WHCONFIGUDF2 { get; set; }
        public string WHCONFIGUDF10 { get; set; }
        public string WHCONFIGUDF11 { get; set; }
        public string IS_THRIDPARTY { get; set; }
        public string WHCONFIGUDF9 { get; set; }
        public string WHCONFIGUDF8 { get; set; }
        public string TTID { get; set; }
        public string IS_ACTIVE { get; set; } = "Y";
        public string WHCONFIGUDF1 { get; set; }
    }
}
