// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: a warehouse of the user's tenant and how its database is reached.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class DTO_WMS_WAREHOUSE_INFO
    {
        public string WHCONFIGUDF1 { get; set; }
        public string WH_GID { get; set; }
        public string WH_ID { get; set; }
        public string WH_NAME { get; set; }
        public string WH_DATABASE { get; set; }
        public string WH_DATABASE_TYPE { get; set; }
        public string WH_SERVER { get; set; }
        public string WH_DB_LOGIN_ID { get; set; }
        public string WH_DB_LOGIN_PWD { get; set; }
        public string WH_DB_PORT { get; set; }
        public string WH_DB_CHARACTERSET { get; set; }
        public string IS_DEFAULT { get; set; }
        public string USERINFOID { get; set; }
        public string USER_ID { get; set; }
        public string TTID { get; set; }
        public string WH_ICON { get; set; }
        public string SHOW_TIME_ZONE { get; set; }
        public string WHCONFIGUDF11 { get; set; }
        public string WHCONFIGUDF12 { get; set; }
        public string WHCONFIGUDF13 { get; set; }
        public string WHCONFIGUDF14 { get; set; }
        /// <summary>"Y" when the warehouse works in modwise (mode-wise) operation.</summary>
        public string IsModwise { get; set; }
    }
}
