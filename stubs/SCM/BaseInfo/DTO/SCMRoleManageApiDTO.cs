// Stand-in for another system of the suite (SCM.BaseInfo.DTO), which can't be had: declared from its uses in src/.
namespace SCM.BaseInfo.DTO
{
    public class SCMRoleManageApiDTO
    {
        public Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO DTOLoginUserInfo { get; set; }
        public string SysId { get; set; }
        public string ttId { get; set; }
        public bool isCommit { get; set; }
        public string userID { get; set; }
    }
}
