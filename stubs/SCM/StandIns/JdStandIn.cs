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
                await StandInWaybill.Answer(context, StandInWaybill.Parse(order) != null
                    ? new JObject { ["statusCode"] = 0, ["data"] = new JObject { ["waybillCodeList"] = new JArray(StandInWaybill.Number("JD", order)) } }
                    : new JObject { ["statusCode"] = 1, ["statusMessage"] = Refused });
            });
            app.MapPost(Path + "/ecap/v1/orders/create", async (HttpContext context) =>
            {
                var order = await StandInWaybill.Body(context);
                await StandInWaybill.Answer(context, StandInWaybill.Parse(order) != null
                    ? new JObject { ["success"] = true, ["code"] = "0", ["data"] = new JObject { ["waybillCode"] = StandInWaybill.Number("JD", order) } }
                    : new JObject { ["success"] = false, ["code"] = "1", ["msg"] = Refused });
            });
            app.MapPost(Path + "/WaybillJosService/receiveOrderInfo", async (HttpContext context) =>
            {
                var order = await StandInWaybill.Body(context);
                await StandInWaybill.Answer(context, StandInWaybill.Parse(order) != null
                    ? new JObject { ["resultCode"] = 100, ["deliveryId"] = StandInWaybill.Number("JD", order) }
                    : new JObject { ["resultCode"] = 0, ["resultMessage"] = Refused });
            });
            app.MapPost(Path + "/clpsopengwservice/transportsoorder", async (HttpContext context) =>
            {
                var order = await StandInWaybill.Body(context);
                await StandInWaybill.Answer(context, StandInWaybill.Parse(order) != null
                    ? new JObject { ["flag"] = "success", ["code"] = "0", ["deliveryOrderCode"] = StandInWaybill.Number("JD", order) }
                    : new JObject { ["flag"] = "failure", ["code"] = "1", ["message"] = Refused });
            });
        }
    }
}
