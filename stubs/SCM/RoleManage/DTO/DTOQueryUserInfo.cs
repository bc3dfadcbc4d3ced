// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public class DTOQueryUserInfo
    {
        public string IsActive { get; set; }
        public string UserIdentity { get; set; }
        public string CustomerID { get; set; }
        public string OwnerID { get; set; }
        public string VendorID { get; set; }
        public string UserID { get; set; }
        public const string P_TTID = "TTID";
        public const string P_UserID = "UserID";
        public string UserName { get; set; }
        public string DEPARTMENT { get; set; }
        public string IsSys { get; set; }
        public string USERINFO_UDF2 { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string TTID { get; set; }
        public int UserInfoId { get; set; }
    }
}
