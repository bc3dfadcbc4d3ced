// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: the
// logged-in user of a request (a UserIdentity), with the rights lists that src/ fills on first use (null = not loaded yet).
namespace Quantum.FrameWorkCore.CommonModels
{
    using global::System.Collections.Generic;
    using global::System.Linq;

    public class DTO_LOGIN_USER_INFO : global::Quantum.FrameWorkCore.UserSession.UserIdentity
    {
        private List<DTO_WMS_WAREHOUSE_INFO> wmsWareHouses;
        private List<global::Quantum.FrameWorkCore.Cache.WAREHOUSE_RIGHT> whRights;
        private List<OWNER_RIGHT> ownerRights;
        private List<string> ownerRightStrings;
        private List<CUSTOMER_RIGHT> customerRights;
        private List<string> customerRightStrings;
        private List<object> vendorRights;
        private List<string> vendorRightStrings;
        private List<SERVICE_PROVIDER_RIGHT> serviceProviderRights;
        private List<string> serviceProviderRightStrings;
        private List<MenuRole> menuRoles;

        public string UserID { get; set; }
        public string UserName { get; set; }
        public long UserInfoId { get; set; }
        public string TTID { get; set; }
        /// <summary>The warehouse (WH_GID) the user works in.</summary>
        public string WHID { get; set; }
        public string LANG { get; set; }
        /// <summary>Comma-separated right groups: 10 owner, 20 customer, 30 vendor, 40 carrier.</summary>
        public string USER_AUTHORITY_ALL { get; set; }
        public List<string> RoleIDs { get; set; } = new List<string>();
        public string USERINFO_UDF1 { get; set; }
        public string CustomerGID { get; set; }
        public string CustomerID { get; set; }
        public string ServiceProviderGID { get; set; }
        public string ServiceProviderID { get; set; }
        public string LOCATION_GID { get; set; }
        public string LOCATION_ID { get; set; }
        public string DomainName { get; set; }
        public string Mobile { get; set; }
        /// <summary>The warehouse of the desk the user works at.</summary>
        public DTO_WMS_WAREHOUSE_INFO CurDeskWareHouse { get; set; }

        /// <summary>Same as <see cref="UserID"/>.</summary>
        [global::Newtonsoft.Json.JsonIgnore]
        public string USER_ID { get { return UserID; } set { UserID = value; } }
        /// <summary>Same as <see cref="UserID"/>.</summary>
        [global::Newtonsoft.Json.JsonIgnore]
        public string UserId { get { return UserID; } set { UserID = value; } }
        /// <summary>Same as <see cref="UserName"/>.</summary>
        [global::Newtonsoft.Json.JsonIgnore]
        public string LOGIN_NAME { get { return UserName; } set { UserName = value; } }

        public List<DTO_WMS_WAREHOUSE_INFO> GetListWmsWareHouses() { return wmsWareHouses; }
        public void SetListWmsWareHouses(List<DTO_WMS_WAREHOUSE_INFO> list) { wmsWareHouses = list; }

        public List<global::Quantum.FrameWorkCore.Cache.WAREHOUSE_RIGHT> GetListWHRight() { return whRights; }
        public void SetListWHRight(List<global::Quantum.FrameWorkCore.Cache.WAREHOUSE_RIGHT> list) { whRights = list; }

        public List<OWNER_RIGHT> GetListOwnerRight() { return ownerRights; }
        public void SetListOwnerRight(List<OWNER_RIGHT> list) { ownerRights = list; }
        public List<string> GetListOwnerRightString() { return ownerRightStrings; }
        public void SetListOwnerRightString(List<string> list) { ownerRightStrings = list; }

        public List<CUSTOMER_RIGHT> GetListCustomerRight() { return customerRights; }
        public void SetListCustomerRight(List<CUSTOMER_RIGHT> list) { customerRights = list; }
        public List<string> GetListCustomerRightString() { return customerRightStrings; }
        public void SetListCustomerRightString(List<string> list) { customerRightStrings = list; }

        /// <summary>The vendor rights (the role service's VENDOR_RIGHT rows, read by property name).</summary>
        public List<dynamic> GetListVendorRight() { return vendorRights?.Cast<dynamic>().ToList(); }
        public void SetListVendorRight<T>(List<T> list) { vendorRights = list?.Cast<object>().ToList(); }
        public List<string> GetListVendorRightString() { return vendorRightStrings; }
        public void SetListVendorRightString(List<string> list) { vendorRightStrings = list; }

        public List<SERVICE_PROVIDER_RIGHT> GetListServiceProviderRight() { return serviceProviderRights; }
        public void SetListServiceProviderRight(List<SERVICE_PROVIDER_RIGHT> list) { serviceProviderRights = list; }
        public List<string> GetListServiceProviderRightString() { return serviceProviderRightStrings; }
        public void SetListServiceProviderRightString(List<string> list) { serviceProviderRightStrings = list; }

        /// <summary>The menus the user's roles grant; null when not loaded.</summary>
        public List<MenuRole> GetListMenuRoles() { return menuRoles; }
        public void SetListMenuRoles(List<MenuRole> list) { menuRoles = list; }

        /// <summary>
        /// The owner the user works for by default: the authorized owner right marked IS_DEFAULT = "Y",
        /// else the first authorized one, else the first of the owner id list; null when none is loaded.
        /// </summary>
        public string GetDefaultOwnerIdByUser()
        {
            var rights = ownerRights ?? new List<OWNER_RIGHT>();
            var authorized = rights.Where(r => r.IS_AUTHORIZATION == null || r.IS_AUTHORIZATION == "Y").ToList();
            var def = authorized.FirstOrDefault(r => r.IS_DEFAULT == "Y") ?? authorized.FirstOrDefault();
            return def?.OWNER_ID ?? ownerRightStrings?.FirstOrDefault();
        }
    }
}
