using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.StandIns;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// The WMS web API (SCM.WMS7.WebApi) that the WMS of another warehouse calls through
    /// SCM.WMS7.Proxy.ThirdParty.WMSWebApiServiceClient: POST {ApiUrls:SCM.WMS7.Apis, its last segment SCM.WMS7.WebApi}/WMS/{method}
    /// with a JSON body {token, whgid, ...}, answered in ApiResult {flag, msg, data}. That WMS is this product, so this
    /// host answers it: each method runs in the session of token, in the warehouse whgid (of the suite's settings), on
    /// the service method that does its work:
    ///   WMS/CreateInvMoveTROrder           InvMoveAppService.CreateTROrder(SourceWhGid = sourceWhgid, MoveId = moveId)
    ///   WMS/GetInvMoveListByQuery          the inv_move rows that search.Search selects, as InvMoveQueryDTO
    ///   WMS/GetMovePickDetailListByQuery   BaseInfoService.GetMovePickDetailListByQuery(search.Search, wh), SKU_CODE/OWNER_CODE its SKU/owner
    ///   WMS/GetLocationList                BaseInfoService.GetLocationList(search.Search, wh)
    ///   WMS/GetShippingOrderListByQuery    BaseInfoService.GetShippingOrderListByQuery(queryparamsters.Search, wh)
    ///   WMS/GetShippingSerialDetailHistory BaseInfoService.GetShippingSerialDetailHistoryByQuery(SERIAL_NO in serialList, wh)
    /// A warehouse the settings don't list, or a method that fails, is answered flag false with the reason.
    /// </summary>
    public static class WmsWebApi
    {
        public const string Setting = "ApiUrls:SCM.WMS7.Apis";
        public const string Path = "/SCM.WMS7.WebApi/WMS/";

        private static readonly Dictionary<string, Func<HttpContext, JObject, WHConfigQueryDTO, object>> Methods = new(StringComparer.OrdinalIgnoreCase)
        {
            ["CreateInvMoveTROrder"] = (http, body, wh) =>
            {
                http.RequestServices.GetRequiredService<SCM.WMS7.Service.Common.ApplicationService.InvMoveAppService>()
                    .CreateTROrder(new TRInvMoveRequestDTO { SourceWhGid = (string)body["sourceWhgid"], MoveId = (string)body["moveId"] });
                return null;
            },
            ["GetInvMoveListByQuery"] = (http, body, wh) => WmsAutoMapper.Mapper.Map<List<InvMoveQueryDTO>>(
                http.RequestServices.GetRequiredService<CrudRepositoryBase>().GetByPage<inv_move>(Search(body), "", true).ToList()),
            ["GetMovePickDetailListByQuery"] = (http, body, wh) =>
            {
                // The SKU and owner go also as the codes the receiving warehouse reads (InvMoveTRInService.GenerateDetails).
                var picks = Service(http).GetMovePickDetailListByQuery(Search(body), wh);
                picks.ForEach(p => (p.SKU_CODE, p.OWNER_CODE) = (p.SKU_ID, p.OWNER_ID));
                return picks;
            },
            ["GetLocationList"] = (http, body, wh) => Service(http).GetLocationList(Search(body), wh),
            ["GetShippingOrderListByQuery"] = (http, body, wh) => Service(http).GetShippingOrderListByQuery(
                body["queryparamsters"]?["Search"]?.ToObject<SearchParameters>() ?? new SearchParameters(), wh),
            ["GetShippingSerialDetailHistory"] = (http, body, wh) =>
            {
                var serials = body["serialList"]?.ToObject<List<string>>() ?? new List<string>();
                var search = new SearchParameters();
                search.PageInfo.CurrentPage = 1;
                search.PageInfo.PageSize = Math.Max(serials.Count, 1) * 100;
                search.QueryModel.Items.Add(new ConditionItem("SERIAL_NO", QueryMethod.In, serials));
                return Service(http).GetShippingSerialDetailHistoryByQuery(search, wh);
            },
        };

        public static void MapWmsWebApi(this WebApplication app)
        {
            app.MapPost(Path + "{method}", async (HttpContext http, string method) =>
            {
                object answer;
                try
                {
                    var body = JObject.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync());
                    // A copy of the settings' warehouse, as the services may fill in the model they are handed.
                    var wh = SuiteSettings.Warehouses.Where(w => string.Equals(w.WH_GID, (string)body["whgid"], StringComparison.OrdinalIgnoreCase))
                        .Select(w => JObject.FromObject(w).ToObject<WHConfigQueryDTO>()).FirstOrDefault();
                    if (!Methods.TryGetValue(method, out var run))
                        answer = new { flag = false, msg = "No method WMS/" + method };
                    else if (wh == null)
                        answer = new { flag = false, msg = "Unknown warehouse " + (string)body["whgid"] };
                    else
                    {
                        UserContext.SetUserSessionID((string)body["token"]);
                        http.RequestServices.GetService<SCM.WMS7.Service.Tools.ISwitchDbContextFactory>()?.Switch(wh);
                        answer = new { flag = true, msg = "", data = run(http, body, wh) };
                    }
                }
                catch (Exception ex)
                {
                    var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    answer = new { flag = false, msg = inner.Message };
                }
                http.Response.ContentType = "application/json; charset=utf-8";
                await http.Response.WriteAsync(JsonConvert.SerializeObject(answer));
            });
            app.FollowListeningPort(Setting);
        }

        /// <summary>The search the client wraps as search: { Search: ... }.</summary>
        private static SearchParameters Search(JObject body) => body["search"]?["Search"]?.ToObject<SearchParameters>() ?? new SearchParameters();

        private static BaseInfoService Service(HttpContext http) => http.RequestServices.GetRequiredService<BaseInfoService>();
    }
}
