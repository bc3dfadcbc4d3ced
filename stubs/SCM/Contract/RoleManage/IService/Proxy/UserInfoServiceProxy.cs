// Stand-in for another system of the suite: the role-manage (sign-in) service's user proxy
// (SCM.Contract.RoleManage.IService.Proxy), which can't be had. It answers from the users, tenants, roles
// and warehouses that the host's settings list (SCM.StandIns.SuiteSettings).
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.BaseInfo.DTO;
using SCM.RoleManage.DTO;
using SCM.StandIns;

namespace SCM.Contract.RoleManage.IService.Proxy
{
    public class UserInfoServiceProxy
    {
        private static readonly UserInfoServiceProxy Instance = new UserInfoServiceProxy();

        public static UserInfoServiceProxy GetInstance()
        {
            return Instance;
        }

        /// <summary>The warehouses the user may work in.</summary>
        public List<DTO_WMS_WAREHOUSE_INFO> GetWmsWareHouses(string userId)
        {
            return SuiteSettings.WarehousesOf(SuiteSettings.FindUser(userId))
                .Select(w => ObjectCopy.To<DTO_WMS_WAREHOUSE_INFO>(w)).ToList();
        }

        public List<WHConfigQueryDTO> GetWHConfigData(SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteSettings.Warehouses, searchParameters);
        }

        public List<DTOQueryUserInfo> GetUsers(ref SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteSettings.Users.Select(ToUserInfo), searchParameters);
        }

        public List<DTOQueryUserInfo> GetAllUsers(ref SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteSettings.Users.Select(ToUserInfo), searchParameters);
        }

        public List<DTOQueryRoleInfo> GetQueryRoleModeList(ref SearchParameters searchParameters)
        {
            var roles = SuiteSettings.Roles.Select(r => new DTOQueryRoleInfo { RoleID = r.RoleID, RoleName = r.RoleName });
            return SearchFilter.Apply(roles, searchParameters);
        }

        public List<global::SCM.RoleManage.DTO.Model.user_warehouse> GetUserWHByUserInfoID(string userInfoId)
        {
            var user = SuiteSettings.FindUserByInfoId(userInfoId);
            return SuiteSettings.WarehousesOf(user).Select((w, i) => new global::SCM.RoleManage.DTO.Model.user_warehouse
            {
                USERINFO_ID = userInfoId,
                WH_GID = w.WH_GID,
                WH_ID = w.WH_ID,
                IS_DEFAULT = i == 0 ? "Y" : "N"
            }).ToList();
        }

        public List<global::SCM.RoleManage.DTO.Model.user_owner> GetUserOwnerByUserInfoID(string userInfoId)
        {
            return Ids(userInfoId, u => u.Owners).Select((id, i) => new global::SCM.RoleManage.DTO.Model.user_owner
            {
                USERINFO_ID = userInfoId,
                OWNER_GID = Gid(userInfoId, id),
                OWNER_ID = id,
                IS_DEFAULT = i == 0 ? "Y" : "N"
            }).ToList();
        }

        public List<UserCustomerQueryDTO> GetUserCustomerByUserInfoID(string userInfoId)
        {
            return Ids(userInfoId, u => u.Customers).Select((id, i) => new UserCustomerQueryDTO
            {
                USERINFO_ID = userInfoId,
                CUSTOMER_GID = Gid(userInfoId, id),
                CUSTOMER_ID = id,
                IS_DEFAULT = i == 0 ? "Y" : "N"
            }).ToList();
        }

        public List<UserServiceProviderQueryDTO> GetUserServiceproviderByUserInfoID(string userInfoId)
        {
            return Ids(userInfoId, u => u.ServiceProviders).Select((id, i) => new UserServiceProviderQueryDTO
            {
                USERINFO_ID = userInfoId,
                SP_GID = Gid(userInfoId, id),
                SP_ID = id,
                IS_DEFAULT = i == 0 ? "Y" : "N"
            }).ToList();
        }

        /// <summary>The tenant's number formats; a tenant that is not listed has none.</summary>
        public UserSettingDTO GetUserSetting(string ttid, bool isCommit)
        {
            var tenant = SuiteSettings.FindTenant(ttid);
            var formats = tenant?.FormatSetting ?? new Dictionary<string, string>();
            var formatSetting = new UserFormatSettingDTO();
            foreach (var property in typeof(UserFormatSettingDTO).GetProperties())
                if (property.CanWrite && formats.TryGetValue(property.Name, out var value))
                    property.SetValue(formatSetting, value);
            return new UserSettingDTO { TTID = ttid, FormatSetting = formatSetting };
        }

        /// <summary>
        /// Signs a user of the tenant in; with no user given, the tenant's first listed user. Null when the
        /// tenant has no such user.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginTenant(string ttid, string userId)
        {
            var user = SuiteSettings.Users.FirstOrDefault(u => string.Equals(u.TTID, ttid, StringComparison.OrdinalIgnoreCase)
                                                           && (userId == null || string.Equals(u.UserID, userId, StringComparison.OrdinalIgnoreCase)));
            if (user == null)
                return null;
            var login = ObjectCopy.To<DTO_LOGIN_USER_INFO>(user);
            ObjectCopy.Into(new { RoleIDs = new List<string>(user.Roles ?? new List<string>()) }, login);
            var first = SuiteSettings.WarehousesOf(user).FirstOrDefault();
            if (first != null)
                ObjectCopy.Into(new { WHID = first.WH_GID }, login);
            return login;
        }

        private static DTOQueryUserInfo ToUserInfo(SuiteUser user)
        {
            return new DTOQueryUserInfo
            {
                UserID = user.UserID,
                UserName = user.UserName,
                IsActive = user.IsActive,
                IsSys = user.IsSys,
                Mobile = user.Mobile,
                Email = user.Email,
                DEPARTMENT = user.DEPARTMENT,
                UserIdentity = user.USER_AUTHORITY_ALL,
                OwnerID = user.Owners.FirstOrDefault(),
                CustomerID = user.Customers.FirstOrDefault(),
                VendorID = user.Vendors.FirstOrDefault(),
                TTID = user.TTID,
                UserInfoId = int.TryParse(user.UserInfoId, out var userInfoId) ? userInfoId : 0
            };
        }

        private static List<string> Ids(string userInfoId, Func<SuiteUser, List<string>> pick)
        {
            var user = SuiteSettings.FindUserByInfoId(userInfoId);
            return user == null ? new List<string>() : (pick(user) ?? new List<string>());
        }

        /// <summary>Suite-wide ids are the tenant id and the local id joined by a dot.</summary>
        private static string Gid(string userInfoId, string id)
        {
            var user = SuiteSettings.FindUserByInfoId(userInfoId);
            return string.IsNullOrEmpty(user?.TTID) ? id : user.TTID + "." + id;
        }
    }
}
