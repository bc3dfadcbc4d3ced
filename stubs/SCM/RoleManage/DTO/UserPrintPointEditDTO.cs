// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class UserPrintPointEditDTO
    {
        public string PRINT_POINT_GID { get; set; }
    }
}
