// Stand-in for outside servers: the JD (Jingdong) express carriers' e-waybill services, which can't be had. The
// host maps them at this machine; a carrier interface addresses them by its CARRIER_INTERFACE_URL (data), as
// {host}/Carriers/JD/... Callers (src/ThreeCarrierInterface, through ThreeCarrierInterfaceAPIProxy.GetWayBill):
//   CarrierApi_JD.GetWebResponse       POST {url} = .../routerjson, a form whose 360buy_param_json is the order
//                                      -> { statusCode 0, data.waybillCodeList [number] }
//   CarrierApi_JDKD (url = the whole address) and CarrierApi_JDWLNew ({url}/ecap/v1/orders/create): a JSON order
//                                      -> { success true, code "0", data.waybillCode number }
//   CarrierApi_JDWL.SendRequest        POST {url}/WaybillJosService/receiveOrderInfo, a JSON order
//                                      -> { resultCode 100, deliveryId number }
//   CarrierApi_JDYCCPXS (JDWL's send)  POST {url}/clpsopengwservice/transportsoorder, a JSON order
//                                      -> { flag "success", deliveryOrderCode number }
// It checks no app key, token or sign: each order it is sent gets a number drawn from the order's text (the same
// text, the same number); an order that is not a JSON object is refused in the answer's own failure form.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class JdStandIn
    {
        public const string Path = "/Carriers/JD";

        private const string Refused = "the order is not a JSON object";

        public static void MapJdStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/routerjson", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var order = form["360buy_param_json"].ToString();
                await Answer(context, IsOrder(order)
                    ? new JObject { ["statusCode"] = 0, ["data"] = new JObject { ["waybillCodeList"] = new JArray(Number(order)) } }
                    : new JObject { ["statusCode"] = 1, ["statusMessage"] = Refused });
            });
            app.MapPost(Path + "/ecap/v1/orders/create", async (HttpContext context) =>
            {
                var order = await Body(context);
                await Answer(context, IsOrder(order)
                    ? new JObject { ["success"] = true, ["code"] = "0", ["data"] = new JObject { ["waybillCode"] = Number(order) } }
                    : new JObject { ["success"] = false, ["code"] = "1", ["msg"] = Refused });
            });
            app.MapPost(Path + "/WaybillJosService/receiveOrderInfo", async (HttpContext context) =>
            {
                var order = await Body(context);
                await Answer(context, IsOrder(order)
                    ? new JObject { ["resultCode"] = 100, ["deliveryId"] = Number(order) }
                    : new JObject { ["resultCode"] = 0, ["resultMessage"] = Refused });
            });
            app.MapPost(Path + "/clpsopengwservice/transportsoorder", async (HttpContext context) =>
            {
                var order = await Body(context);
                await Answer(context, IsOrder(order)
                    ? new JObject { ["flag"] = "success", ["code"] = "0", ["deliveryOrderCode"] = Number(order) }
                    : new JObject { ["flag"] = "failure", ["code"] = "1", ["message"] = Refused });
            });
        }

        private static async Task<string> Body(HttpContext context)
        {
            return await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
        }

        private static bool IsOrder(string text)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(text) && JToken.Parse(text) is JObject;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        private static string Number(string order)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(order));
            return "JD" + (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
        }

        private static Task Answer(HttpContext context, JObject answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(answer.ToString());
        }
    }
}
