// Stand-in for another system of the suite (SCM.RoleManage.DTO.Model), which can't be had: one owner a user
// may work for, as the role-manage service's GetUserOwnerByUserInfoID gives it.
namespace SCM.RoleManage.DTO.Model
{
    public class user_owner
    {
        public string USERINFO_ID { get; set; }
        public string OWNER_GID { get; set; }
        public string OWNER_ID { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
