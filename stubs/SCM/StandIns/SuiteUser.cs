// Part of the stand-ins for the other systems of the suite (sign-in, tenants, role management): one user as
// the host's settings list it (section "Suite:Users").
using System.Collections.Generic;

namespace SCM.StandIns
{
    public class SuiteUser
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string LoginName { get; set; }
        public string UserInfoId { get; set; }
        public string TTID { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string DEPARTMENT { get; set; }
        public string IsSys { get; set; } = "N";
        public string IsActive { get; set; } = "Y";
        /// <summary>Comma-separated authority groups: 10 owner, 20 customer, 30 vendor, 40 carrier.</summary>
        public string USER_AUTHORITY_ALL { get; set; }
        /// <summary>WH_GID of each warehouse the user may work in; the first is the default.</summary>
        public List<string> Warehouses { get; set; } = new List<string>();
        public List<string> Owners { get; set; } = new List<string>();
        public List<string> Customers { get; set; } = new List<string>();
        public List<string> Vendors { get; set; } = new List<string>();
        public List<string> ServiceProviders { get; set; } = new List<string>();
        public List<string> Roles { get; set; } = new List<string>();
        /// <summary>The menus the user's roles grant in the suite's role management (ParentID "0" is the root).</summary>
        public List<global::Quantum.FrameWorkCore.CommonModels.MenuRole> Menus { get; set; } = new List<global::Quantum.FrameWorkCore.CommonModels.MenuRole>();
    }
}
