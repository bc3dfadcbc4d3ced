// Part of the stand-ins for the other systems of the suite (role management): one role as the host's
// settings list it (section "Suite:Roles").
namespace SCM.StandIns
{
    public class SuiteRole
    {
        public string RoleID { get; set; }
        public string RoleName { get; set; }
        public string TTID { get; set; }
    }
}
