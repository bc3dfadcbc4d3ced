// Stand-in for an outside server: the PinDuoDuo open platform's router for its e-waybill API (pdd.waybill.get), which
// can't be had. src/SCM.WMS7.DTO/Api/Response/CarrierApi_PinDuoDuo.GetWayBill (platform PinDuoDuo) posts a form
// (type, client_id, access_token, timestamp, data_type, sign and param_waybill_cloud_print_apply_new_request = the
// carrier interface's request filled from the order) to the carrier's INTERFACE_URL; the host maps it at this
// machine, so that URL is this machine's Path. It checks no client, token or signature: it answers
// pdd_waybill_get_response.modules, one entry for each of the request's trade_order_info_dtos (its object_id, a
// waybill_code drawn from that entry's text - the same text, the same number - and print_data naming both), the
// fields the client reads; a request without trade orders, or for another API, answers error_response.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class PinDuoDuoStandIn
    {
        public const string Path = "/PinDuoDuo/api/router";

        public static void MapPinDuoDuoStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                var type = form?["type"].ToString();
                JArray orders = null;
                try
                {
                    orders = JObject.Parse(form?["param_waybill_cloud_print_apply_new_request"].ToString() ?? "")["trade_order_info_dtos"] as JArray;
                }
                catch (JsonReaderException)
                {
                }
                JObject answer;
                if (type != "pdd.waybill.get")
                {
                    answer = Error("10001", "type " + type + " is not served");
                }
                else if (orders == null || orders.Count == 0)
                {
                    answer = Error("10000", "trade_order_info_dtos is required");
                }
                else
                {
                    answer = new JObject
                    {
                        ["pdd_waybill_get_response"] = new JObject
                        {
                            ["modules"] = new JArray(orders.Select(order =>
                            {
                                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(order.ToString(Formatting.None)));
                                var code = "PD" + (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
                                var objectId = (string)order["object_id"];
                                return new JObject
                                {
                                    ["object_id"] = objectId,
                                    ["waybill_code"] = code,
                                    ["print_data"] = new JObject { ["waybillCode"] = code, ["objectId"] = objectId }.ToString(Formatting.None)
                                };
                            }))
                        }
                    };
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error_response"] = new JObject { ["error_code"] = code, ["error_msg"] = message, ["sub_msg"] = message } };
        }
    }
}
