// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class DTOQueryRoleInfo
    {
        public string RoleID { get; set; }
        public string RoleName { get; set; }
    }
}
