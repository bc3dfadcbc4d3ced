// Stand-in for an outside server: the DW brand-delivery open API's waybill service, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_DW.GetWayBill (platform DW) posts its waybill request as a JSON body (app_key,
// access_token, timestamp, sign, order_no, order_no_list, type, scan_time, batch_no) to the carrier interface's
// CARRIER_INTERFACE_URL followed by "/order/brand_deliver/logistic_no"; the host maps it at this machine, so that URL
// is this machine's Path. It checks no key, token or signature: it answers code 200 with data.logistics_no drawn from
// the request's order fields (all but timestamp and sign: the same order, the same number), the fields the client
// reads; a request without order_no or order_no_list is refused (code 400 with its reason in msg).
// CarrierApi_DW.Print (carrier interface IS_SUPPORT_PRINT Y) posts its print request as a JSON body (app_key,
// access_token, timestamp, sign, order_no, print_type, version) to that URL followed by
// "/order/brand_deliver/express_sheet"; it answers code 200 with data { waybill_no: the number it gave that order_no,
// mask_order_no: the order_no, version }, the sheet data the client stores. The print request carries no waybill
// number, so the numbers given are kept in memory by order_no; an order_no it gave no number is refused (code 400).
using System.Collections.Concurrent;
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

        /// <summary>The number given to each order_no, which the print call reads back.</summary>
        private static readonly ConcurrentDictionary<string, string> Numbers = new();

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
                    var number = StandInWaybill.Number("DW", request.ToString(Formatting.None));
                    foreach (var orderNo in request["order_no_list"] is JArray list ? list : new JArray(request["order_no"]))
                    {
                        if (!string.IsNullOrEmpty((string)orderNo)) Numbers[(string)orderNo] = number;
                    }
                    answer = new JObject
                    {
                        ["code"] = 200,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["logistics_no"] = number }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });

            app.MapPost(Path + "/order/brand_deliver/express_sheet", async (HttpContext context) =>
            {
                var request = await StandInWaybill.ReadJson(context);
                var orderNo = (string)request?["order_no"];
                JObject answer;
                if (string.IsNullOrEmpty(orderNo) || !Numbers.TryGetValue(orderNo, out var number))
                {
                    answer = new JObject { ["code"] = 400, ["msg"] = "no waybill was given for order_no " + orderNo };
                }
                else
                {
                    answer = new JObject
                    {
                        ["code"] = 200,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["waybill_no"] = number, ["mask_order_no"] = orderNo, ["version"] = request["version"] }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
