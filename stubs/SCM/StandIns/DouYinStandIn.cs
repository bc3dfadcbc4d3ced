// Stand-in for an outside server: the DouYin (Douyin e-commerce) open platform's logistics API, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_DouYin.GetWayBill (platform DouYin) posts a form (app_key, method
// logistics.newCreateOrder, access_token, param_json, timestamp, v, sign) to the carrier interface's
// CARRIER_INTERFACE_URL followed by "logistics/newCreateOrder"; the host maps it at this machine, so that URL is
// this machine's Path. It checks no key, token or signature: for each of param_json's order_infos it answers an
// ebill_infos entry (its order_id and pack_id, and a track_no drawn from that entry's text: the same text, the same
// number), or an err_infos entry for an entry without order_id; a request without param_json's order_infos is
// refused (err_no not 0). These are the fields the client reads (err_no, message, data.ebill_infos, data.err_infos).
// CarrierApi_DouYin.Print (carrier interface IS_SUPPORT_PRINT and IS_AUTO_PRINT Y) posts the same form with method
// logistics.waybillApply to that URL followed by "logistics/waybillApply", param_json = the interface's print request
// (waybill_apply_reqs); for each entry with a track_no it answers a waybill_infos entry (its track_no and order_id,
// print_data = that entry's own text, sign drawn from it), an err_infos entry for one without; a request with no
// waybill_apply_reqs is refused (err_no not 0).
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class DouYinStandIn
    {
        /// <summary>The base the carrier interface names; the client adds the method's path.</summary>
        public const string Path = "/DouYin/";

        public static void MapDouYinStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "logistics/newCreateOrder", async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                var orders = StandInWaybill.Parse(form?["param_json"].ToString())?["order_infos"] as JArray;
                JObject answer;
                if (orders == null || orders.Count == 0)
                {
                    answer = new JObject { ["err_no"] = 30001, ["message"] = "param_json.order_infos is required" };
                }
                else
                {
                    var bills = new JArray();
                    var errors = new JArray();
                    foreach (var order in orders)
                    {
                        if (string.IsNullOrEmpty((string)order["order_id"]))
                        {
                            errors.Add(new JObject { ["order_id"] = order["order_id"], ["pack_id"] = order["pack_id"], ["err_code"] = "1", ["err_msg"] = "order_id is required" });
                            continue;
                        }
                        bills.Add(new JObject
                        {
                            ["order_id"] = order["order_id"],
                            ["pack_id"] = order["pack_id"],
                            ["track_no"] = StandInWaybill.Number("DY", order.ToString(Formatting.None))
                        });
                    }
                    answer = new JObject
                    {
                        ["err_no"] = 0,
                        ["message"] = "success",
                        ["log_id"] = Guid.NewGuid().ToString("N"),
                        ["data"] = new JObject { ["ebill_infos"] = bills, ["err_infos"] = errors }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });

            app.MapPost(Path + "logistics/waybillApply", async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                var reqs = StandInWaybill.Parse(form?["param_json"].ToString())?["waybill_apply_reqs"] as JArray;
                JObject answer;
                if (reqs == null || reqs.Count == 0)
                {
                    answer = new JObject { ["err_no"] = 30001, ["message"] = "param_json.waybill_apply_reqs is required" };
                }
                else
                {
                    var infos = new JArray();
                    var errors = new JArray();
                    foreach (var req in reqs)
                    {
                        var printData = req.ToString(Formatting.None);
                        if (string.IsNullOrEmpty((string)req["track_no"]))
                        {
                            errors.Add(new JObject { ["track_no"] = req["track_no"], ["err_code"] = "1", ["err_msg"] = "track_no is required" });
                            continue;
                        }
                        infos.Add(new JObject
                        {
                            ["order_id"] = req["order_id"],
                            ["track_no"] = req["track_no"],
                            ["print_data"] = printData,
                            ["sign"] = StandInWaybill.Number("SG", printData, 16)
                        });
                    }
                    answer = new JObject
                    {
                        ["err_no"] = 0,
                        ["message"] = "success",
                        ["log_id"] = Guid.NewGuid().ToString("N"),
                        ["data"] = new JObject { ["waybill_infos"] = infos, ["err_infos"] = errors }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
