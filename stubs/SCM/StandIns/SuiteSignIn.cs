// Stand-in for the suite's sign-in service, which can't be had: signs a user that the host's settings list
// ("Suite:Users") in to one of that user's warehouses and opens a session for it (UserContext). There is no
// user store here, so no password is checked; a user not listed, inactive, or asking for a warehouse not
// listed for it is refused (null).
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.StandIns
{
    public static class SuiteSignIn
    {
        /// <summary>The new session id (sent back as header or cookie "ssid"), or null when refused.</summary>
        public static string SignIn(string loginName, string warehouse)
        {
            var user = SuiteSettings.Users.FirstOrDefault(u => Same(u.LoginName ?? u.UserID, loginName));
            if (user == null || !Same(user.IsActive, "Y"))
                return null;
            var warehouses = SuiteSettings.WarehousesOf(user);
            var wh = string.IsNullOrEmpty(warehouse)
                ? warehouses.FirstOrDefault()
                : warehouses.FirstOrDefault(w => Same(w.WH_GID, warehouse) || Same(w.WH_ID, warehouse));
            if (wh == null)
                return null;
            long.TryParse(user.UserInfoId, out var userInfoId);
            var login = new DTO_LOGIN_USER_INFO
            {
                UserID = user.UserID,
                UserName = user.UserName,
                UserInfoId = userInfoId,
                TTID = user.TTID,
                WHID = wh.WH_GID,
                USER_AUTHORITY_ALL = user.USER_AUTHORITY_ALL,
                RoleIDs = user.Roles.ToList(),
                Mobile = user.Mobile,
                CurDeskWareHouse = ObjectCopy.To<DTO_WMS_WAREHOUSE_INFO>(wh)
            };
            // The user's data rights as the role service would answer them, from the settings' lists.
            login.SetListOwnerRight(user.Owners.Select(o => new OWNER_RIGHT { OWNER_ID = o, IS_AUTHORIZATION = "Y" }).ToList());
            login.SetListOwnerRightString(user.Owners.ToList());
            login.SetListCustomerRight(user.Customers.Select(c => new CUSTOMER_RIGHT { CUSTOMER_ID = c, IS_AUTHORIZATION = "Y" }).ToList());
            login.SetListCustomerRightString(user.Customers.ToList());
            login.SetListVendorRight(user.Vendors.Select(v => { IDictionary<string, object> right = new ExpandoObject(); right["VENDOR_ID"] = v; return right; }).ToList());
            login.SetListVendorRightString(user.Vendors.ToList());
            login.SetListServiceProviderRight(user.ServiceProviders.Select(p => new SERVICE_PROVIDER_RIGHT { SERVICE_PROVIDER_ID = p, IS_AUTHORIZATION = "Y" }).ToList());
            login.SetListServiceProviderRightString(user.ServiceProviders.ToList());
            login.SetListMenuRoles(user.Menus.Select(m => ObjectCopy.To<MenuRole>(m)).ToList());
            return UserContext.SetLoginUser(login, false);
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
