// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: a tenant's user settings
// as the role-manage service's GetUserSetting gives them.
namespace SCM.RoleManage.DTO
{
    public class UserSettingDTO
    {
        public string TTID { get; set; }
        public UserFormatSettingDTO FormatSetting { get; set; }
    }
}
