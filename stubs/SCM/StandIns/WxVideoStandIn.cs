// Stand-in for an outside server: the WeChat Channels (video shop) e-waybill API, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_WxVideo.GetWayBill (platform WX_VIDEO) posts the order (the carrier
// interface's request filled from the order, the shop account and its template) as JSON to the carrier interface's
// CARRIER_INTERFACE_URL with ?access_token=...; before that, through src/ThreeCarrierInterface/Interface/WxVideoApi
// (WebApiClient) at that URL's scheme, host and port, it gets the token (GET TokenPath), the shop's e-waybill
// accounts (POST AccountPath) and print templates (POST TemplatePath) for the carrier. The host maps them at this
// machine, so the URL is this machine's OrderPath. It checks no app, secret or token:
//   TokenPath     access_token drawn from appid and secret (a request without appid is refused: errcode 40013);
//   AccountPath   one account for the biz_types (delivery id) sent: acct_id drawn from it, shop_id from the token;
//   TemplatePath  one default template for the biz_type sent, its template_id drawn from it;
//   OrderPath     errcode 0, a waybill_id drawn from the order it was sent (the same order, the same number) and
//                 print_info naming the waybill and order_id; an order without order_id or ewaybill_acct_id is
//                 refused (errcode 47001 with errmsg), as the client reads.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class WxVideoStandIn
    {
        public const string TokenPath = "/cgi-bin/token";

        public const string AccountPath = "/channels/ec/logistics/ewaybill/biz/account/get";

        public const string TemplatePath = "/channels/ec/logistics/ewaybill/biz/template/get";

        public const string OrderPath = "/channels/ec/logistics/ewaybill/biz/order/create";

        public static void MapWxVideoStandIn(this IEndpointRouteBuilder app)
        {
            app.MapGet(TokenPath, (HttpContext context) =>
            {
                var appId = context.Request.Query["appid"].ToString();
                return StandInWaybill.Answer(context, string.IsNullOrEmpty(appId)
                    ? new JObject { ["errcode"] = 40013, ["errmsg"] = "invalid appid" }
                    : new JObject { ["access_token"] = StandInWaybill.Number("AT", appId + "|" + context.Request.Query["secret"]), ["expires_in"] = 7200 });
            });
            app.MapPost(AccountPath, async (HttpContext context) =>
            {
                var request = await StandInWaybill.ReadJson(context);
                var account = new JObject
                {
                    ["acct_id"] = StandInWaybill.Number("ACCT", (string)request?["biz_types"] ?? ""),
                    ["shop_id"] = StandInWaybill.Number("SHOP", context.Request.Query["access_token"].ToString())
                };
                await StandInWaybill.Answer(context, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["account_list"] = new JArray(account) });
            });
            app.MapPost(TemplatePath, async (HttpContext context) =>
            {
                var request = await StandInWaybill.ReadJson(context);
                var template = new JObject { ["template_id"] = StandInWaybill.Number("TPL", (string)request?["biz_type"] ?? ""), ["is_default"] = true };
                await StandInWaybill.Answer(context, new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["total_template"] = new JArray(new JObject { ["template_list"] = new JArray(template) }) });
            });
            app.MapPost(OrderPath, async (HttpContext context) =>
            {
                var order = await StandInWaybill.ReadJson(context);
                JObject answer;
                if (string.IsNullOrEmpty((string)order?["order_id"]) || string.IsNullOrEmpty((string)order?["ewaybill_acct_id"]))
                {
                    answer = new JObject { ["errcode"] = 47001, ["errmsg"] = "order_id and ewaybill_acct_id are required" };
                }
                else
                {
                    var waybill = StandInWaybill.Number("WX", order.ToString(Formatting.None));
                    answer = new JObject
                    {
                        ["errcode"] = 0,
                        ["errmsg"] = "ok",
                        ["waybill_id"] = waybill,
                        ["print_info"] = new JObject { ["waybill_id"] = waybill, ["order_id"] = order["order_id"] }.ToString(Formatting.None)
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
