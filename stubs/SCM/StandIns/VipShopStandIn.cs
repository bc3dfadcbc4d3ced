// Stand-in for an outside server: the VipShop (vipapis) JIT-X service of the VipShop open platform, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_VipShop.GetWayBill (platform vipshop, scenario SPSP) posts to the carrier
// interface's CARRIER_INTERFACE_URL followed by "/" with the system parameters in the query (service
// vipapis.jitx.JitXService, method, appKey, accessToken, timestamp, sign ...) and {"request": ...} as the JSON body;
// the host maps it at this machine, so that URL is this machine's Path. It checks no key, token or signature:
//   getTransportNos   returnCode "0" and result = one transport number drawn from the request it was sent (vendor,
//                     order_sn, carrier: the same request, the same number); a request without order_sn is refused;
//   getPrintTemplate  returnCode "0" and result = one label per print_details entry, echoing its order_sn,
//                     transport_no, carrier_code, box_no and total_package, with an HTML order_label naming them;
//                     a request without print_details is refused.
// A refusal, or another method, answers returnCode other than "0" with returnMessage, as the client reads.
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class VipShopStandIn
    {
        public const string Path = "/VipShop/router";

        public static void MapVipShopStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var request = (await StandInWaybill.ReadJson(context))?["request"] as JObject;
                var method = context.Request.Query["method"].ToString();
                JObject answer;
                if (method == "getTransportNos" && !string.IsNullOrEmpty((string)request?["order_sn"]))
                {
                    answer = Success(new JArray(StandInWaybill.Number("VS", request.ToString(Formatting.None))));
                }
                else if (method == "getPrintTemplate" && request?["print_details"] is JArray { Count: > 0 } details)
                {
                    answer = Success(new JArray(details.Select(d => new JObject
                    {
                        ["order_sn"] = d["order_sn"],
                        ["transport_no"] = d["transport_no"],
                        ["carrier_code"] = d["carrier_code"],
                        ["box_no"] = d["box_no"],
                        ["total_package"] = d["total_package"],
                        ["order_label"] = "<div>" + WebUtility.HtmlEncode($"{d["transport_no"]} {d["order_sn"]} {d["box_no"]}/{d["total_package"]}") + "</div>"
                    })));
                }
                else
                {
                    answer = new JObject { ["returnCode"] = "vipapis.param-invalid", ["returnMessage"] = method + ": the request is not well formed" };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }

        private static JObject Success(JArray result)
        {
            return new JObject { ["returnCode"] = "0", ["returnMessage"] = "success", ["result"] = result };
        }
    }
}
