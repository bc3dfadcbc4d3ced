// Stand-in for another system of the suite: the role-management service's HTTP API (users, tenants, warehouses
// and their database configurations), which src/SCM/WMS7/Proxy/ThirdParty/SCMRoleManageClinet.cs calls through
// ApiClient.Post at AppSettings:SCMRoleManageApiUrl (POST {url}/api/UserInfo/{method}), and which can't be had.
// The host maps it at this machine. The request body is ApiClient's envelope (Args: the argument in "v", the
// session in "tk", ...); the answer is the envelope ApiClient.NExecute reads (Result: the answer in "v", "c" 200,
// "Success" true). It answers from the warehouses and users of the host's settings (SuiteSettings):
//   GetWHConfigByWHGID   v = a WH_GID           -> that warehouse's configuration (null when it is not listed)
//   GetWHConfigsByWHGID  v = a list of WH_GID   -> the configurations of those that are listed
//   GetWmsWareHouses     v = a UserID           -> the warehouses the user may work in
//   GetWHConfigData      v = SearchParameters   -> { ListValue, Page }: the warehouses the search selects
//   GetUsers             v = SearchParameters   -> { ListValue, Page }: the users the search selects
//   SeachPageEntity      v = SearchParameters   -> { ListValue, Page }: the same (SCMRoleManageClinet.SeachPageEntity)
//   GetQueryRoleModeList v = SearchParameters   -> { ListValue, Page }: the roles the search selects
//   GetUsersByWareHouse  v = SearchParameters   -> { ListValue, Page }: a row for each user and warehouse it may work in
//                                                   (the warehouse, with the user's USER_ID, USERINFOID and TTID), as selected
// Any other method is not served (404). The setting names this machine at the port of the host's settings; a
// host started on another port (Host:Port=0 picks a free one) points it at the port it listens on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.RoleManage.IService.Proxy;

namespace SCM.StandIns
{
    public static class RoleManageStandIn
    {
        public const string Path = "/SCM.RoleManage.Apis/api/UserInfo/";
        public const string Setting = "AppSettings:SCMRoleManageApiUrl";

        public static void MapRoleManageStandIn(this WebApplication app)
        {
            Map(app, "GetWHConfigByWHGID", v => SuiteSettings.FindWarehouse(v.ToObject<string>()));
            Map(app, "GetWHConfigsByWHGID", v => (v.ToObject<List<string>>() ?? new List<string>())
                .Select(SuiteSettings.FindWarehouse).Where(w => w != null).ToList());
            Map(app, "GetWmsWareHouses", v => UserInfoServiceProxy.GetInstance().GetWmsWareHouses(v.ToObject<string>()));
            Map(app, "GetWHConfigData", v => Paged(v, search => SearchFilter.Apply(SuiteSettings.Warehouses, search)));
            Map(app, "GetUsers", v => Paged(v, search => UserInfoServiceProxy.GetInstance().GetUsers(ref search)));
            Map(app, "SeachPageEntity", v => Paged(v, search => UserInfoServiceProxy.GetInstance().GetUsers(ref search)));
            Map(app, "GetQueryRoleModeList", v => Paged(v, search => UserInfoServiceProxy.GetInstance().GetQueryRoleModeList(ref search)));
            Map(app, "GetUsersByWareHouse", v => Paged(v, search => SearchFilter.Apply(SuiteSettings.Users.SelectMany(UserWarehouses), search)));
            app.FollowListeningPort(Setting);
        }

        private static void Map(WebApplication app, string method, Func<JToken, object> answer)
        {
            app.MapPost(Path + method, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var value = answer(request["v"] ?? JValue.CreateNull());
                var result = new JObject { ["v"] = value == null ? JValue.CreateNull() : JToken.FromObject(value), ["c"] = StatusCodes.Status200OK, ["Success"] = true };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString());
            });
        }

        /// <summary>The warehouses a user may work in, each with the user (DTO_WMS_WAREHOUSE_INFO).</summary>
        private static IEnumerable<DTO_WMS_WAREHOUSE_INFO> UserWarehouses(SuiteUser user)
        {
            return SuiteSettings.WarehousesOf(user).Select(w =>
            {
                var row = ObjectCopy.To<DTO_WMS_WAREHOUSE_INFO>(w);
                row.USER_ID = user.UserID;
                row.USERINFOID = user.UserInfoId;
                row.TTID = user.TTID;
                return row;
            });
        }

        /// <summary>A paged answer (PageResult): the rows the search selects, and its page with their count.</summary>
        private static object Paged(JToken v, Func<SearchParameters, IEnumerable> rows)
        {
            var search = v.ToObject<SearchParameters>() ?? new SearchParameters();
            return new { ListValue = rows(search), Page = search.PageInfo };
        }
    }
}
