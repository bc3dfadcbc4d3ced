// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class QueryUserPrintPoint
    {
        public string USERINFO_ID { get; set; }
        public string WH_GID { get; set; }
        public string SYS_ID { get; set; }
    }
}
