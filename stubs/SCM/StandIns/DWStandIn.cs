// Stand-in for an outside server: the DW brand-delivery open API's waybill service, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_DW.GetWayBill (platform DW) posts its waybill request as a JSON body (app_key,
// access_token, timestamp, sign, order_no, order_no_list, type, scan_time, batch_no) to the carrier interface's
// CARRIER_INTERFACE_URL followed by "/order/brand_deliver/logistic_no"; the host maps it at this machine, so that URL
// is this machine's Path. It checks no key, token or signature: it answers code 200 with data.logistics_no drawn from
// the request's order fields (all but timestamp and sign: the same order, the same number), the fields the client
// reads; a request without order_no or order_no_list is refused (code 400 with its reason in msg).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class DWStandIn
    {
        /// <summary>The base the carrier interface names; the client adds the method's path.</summary>
        public const string Path = "/DW";

        public static void MapDWStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/order/brand_deliver/logistic_no", async (HttpContext context) =>
            {
                var request = await StandInWaybill.ReadJson(context);
                JObject answer;
                if (request == null || (string.IsNullOrEmpty((string)request["order_no"]) && !(request["order_no_list"] is JArray { Count: > 0 })))
                {
                    answer = new JObject { ["code"] = 400, ["msg"] = "order_no is required" };
                }
                else
                {
                    request.Remove("timestamp");
                    request.Remove("sign");
                    answer = new JObject
                    {
                        ["code"] = 200,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["logistics_no"] = StandInWaybill.Number("DW", request.ToString(Formatting.None)) }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
