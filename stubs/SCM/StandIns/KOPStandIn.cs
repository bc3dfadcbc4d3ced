// Stand-in for an outside server: the KOP open platform's e-waybill service, which can't be had.
// src/ThreeCarrierInterface/CarrierApi_KOP.GetWayBill (platform KOP) posts a form (method account.waybill.get,
// app_id, ts, sign, data = the carrier interface's request filled from the order) to the carrier interface's
// CARRIER_INTERFACE_URL; the host maps it at this machine, so that URL is this machine's Path. It checks no app or
// signature: it answers code 0 with data.waybill_no drawn from the data it was sent (the same data, the same
// number), the fields the client reads; a request without data, or for another method, is refused (code 1, with its
// reason in data.reason). CarrierApi_KOP.Print (the base ThreeCarrierInterfaceAPIPrintProxy.Print, when the carrier
// interface's IS_SUPPORT_PRINT and IS_AUTO_PRINT are Y) posts the same form with method cloud.print.waybill and data =
// the interface's print request; it answers code 0 with data.waybill_no echoed from that data and data.print_data =
// the data itself, or refuses (code 1) data that names no waybill_no.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class KOPStandIn
    {
        public const string Path = "/KOP/api";

        public static void MapKOPStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                var method = form?["method"].ToString();
                var data = form?["data"].ToString();
                JObject answer;
                if (method == "cloud.print.waybill")
                {
                    var waybillNo = (string)StandInWaybill.Parse(data)?["waybill_no"];
                    answer = string.IsNullOrEmpty(waybillNo)
                        ? new JObject { ["code"] = 1, ["msg"] = "fail", ["data"] = new JObject { ["reason"] = "waybill_no is required" } }
                        : new JObject { ["code"] = 0, ["msg"] = "success", ["data"] = new JObject { ["waybill_no"] = waybillNo, ["print_data"] = data } };
                }
                else if (method != "account.waybill.get")
                {
                    answer = new JObject { ["code"] = 1, ["msg"] = "fail", ["data"] = new JObject { ["reason"] = "method " + method + " is not served" } };
                }
                else if (string.IsNullOrEmpty(data))
                {
                    answer = new JObject { ["code"] = 1, ["msg"] = "fail", ["data"] = new JObject { ["reason"] = "data is required" } };
                }
                else
                {
                    answer = new JObject
                    {
                        ["code"] = 0,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["waybill_no"] = StandInWaybill.Number("KP", data) }
                    };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
