// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class WHConfigListQueryDTO
    {
        public string OWNER_ID { get; set; }
        public string WH_GID { get; set; }
        public string LOGIC_CODE { get; set; }
        public string LOGIC_ORZ_CODE { get; set; }
        public string WHCONFIGLIST_UDF4 { get; set; }
        public string WHCONFIGLIST_UDF2 { get; set; }
    }
}
