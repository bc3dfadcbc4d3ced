// Stand-in for another system of the suite (SCM.RoleManage.DTO.Model), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO.Model
{
    public class user_warehouse
    {
        public string USERINFO_ID { get; set; }
        public string WH_GID { get; set; }
        public string WH_ID { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
