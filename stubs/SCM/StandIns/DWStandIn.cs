// Stand-in for an outside server: the DW brand-delivery open API's waybill service, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_DW.GetWayBill (platform DW) posts its waybill request as a JSON body (app_key,
// access_token, timestamp, sign, order_no, order_no_list, type, scan_time, batch_no) to the carrier interface's
// CARRIER_INTERFACE_URL followed by "/order/brand_deliver/logistic_no"; the host maps it at this machine, so that URL
// is this machine's Path. It checks no key, token or signature: it answers code 200 with data.logistics_no drawn from
// the request's order fields (all but timestamp and sign: the same order, the same number), the fields the client
// reads; a request without order_no or order_no_list is refused (code 400 with its reason in msg).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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
                JObject request = null;
                try
                {
                    request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                }
                catch (JsonReaderException)
                {
                }
                JObject answer;
                if (request == null || (string.IsNullOrEmpty((string)request["order_no"]) && !(request["order_no_list"] is JArray { Count: > 0 })))
                {
                    answer = new JObject { ["code"] = 400, ["msg"] = "order_no is required" };
                }
                else
                {
                    request.Remove("timestamp");
                    request.Remove("sign");
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(request.ToString(Formatting.None)));
                    answer = new JObject
                    {
                        ["code"] = 200,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["logistics_no"] = "DW" + (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12") }
                    };
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
