// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class VUserRoleWHListDTO
    {
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
