// Stand-in for outside servers: the SF (Shunfeng) express carriers' e-waybill services, which can't be had. The
// host maps them at this machine; a carrier addresses them by its interface URL (data: carrier_interface.
// CARRIER_INTERFACE_URL, or carrier.INTERFACE_URL for SFQF), as {host}/Carriers/SF/... Callers
// (src/ThreeCarrierInterface):
//   CarrierApi_SFEXPRESS.GetWayBill   POST .../bsp-oisp/sfexpressService, a form whose xml is an OrderService
//                                     <Request> with an <Order orderid=...>
//                                     -> XML <Response><Head>OK</Head><Body><OrderResponse orderid mailno>
//                                        <rls_info><rls_detail waybillNo/></rls_info></OrderResponse></Body></Response>
//   CarrierApi_SFQF.GetWayBill        POST .../std/service, a form with serviceCode EXP_RECE_CREATE_ORDER and the
//                                     order JSON in msgData -> { apiResultCode A1000, apiResultData (a JSON text):
//                                     success, msgData { orderId, waybillNoInfoList [{ waybillNo }], routeLabelInfo } }
//   CarrierApi_SFKDGJ.GetWebResponse  POST .../kdgj/order, the order JSON as the body
//                                     -> { succ "ok", result { orderId, waybillNoInfoList (a JSON text) } }
//   CarrierApi_SF.GetSfRoute          POST .../std/service, serviceCode EXP_RECE_SEARCH_ROUTES, msgData { trackingNumber }
//                                     -> { apiResultData: success, msgData { routeResps [{ mailNo, routes [{ acceptTime,
//                                        remark }] }] } }, the numbers an SF stand-in gave (StandInWaybill keeps them)
// It checks no partner id, digest or sign: each order gets a number drawn from the order's text (the same text,
// the same number), the order's own id echoed, and the number as the label's two-dimension code; an order it
// cannot read (no OrderService <Order>, no JSON object, another service code) is refused in the answer's own
// failure form.
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class SfStandIn
    {
        public const string Path = "/Carriers/SF";

        public static void MapSfStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/bsp-oisp/sfexpressService", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var xml = form["xml"].ToString();
                var order = ReadXml(xml)?.Descendants("Order").FirstOrDefault();
                XElement answer;
                if (order == null || order.Document.Root.Attribute("service")?.Value != "OrderService")
                {
                    answer = new XElement("Response", new XElement("Head", "ERR"),
                        new XElement("ERROR", new XAttribute("code", "8000"), "the xml holds no OrderService Order"));
                }
                else
                {
                    var number = StandInWaybill.Number("SF", xml, 13);
                    answer = new XElement("Response", new XAttribute("service", "OrderService"), new XElement("Head", "OK"),
                        new XElement("Body", new XElement("OrderResponse",
                            new XAttribute("orderid", (string)order.Attribute("orderid") ?? ""), new XAttribute("mailno", number),
                            new XElement("rls_info", new XAttribute("invoke_result", "00"),
                                new XElement("rls_detail", new XAttribute("waybillNo", number))))));
                }
                context.Response.ContentType = "text/xml; charset=utf-8";
                await context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + answer.ToString(SaveOptions.DisableFormatting));
            });
            app.MapPost(Path + "/std/service", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var text = form["msgData"].ToString();
                if (form["serviceCode"].ToString() == "EXP_RECE_SEARCH_ROUTES")
                {
                    await AnswerRoutes(context, form["requestID"].ToString(), StandInWaybill.Parse(text));
                    return;
                }
                var order = StandInWaybill.Parse(text);
                var served = form["serviceCode"].ToString() == "EXP_RECE_CREATE_ORDER";
                if (order == null || !served)
                {
                    var reason = served ? "msgData is not a JSON object" : "serviceCode is not served";
                    await StandInWaybill.Answer(context, new JObject
                    {
                        ["apiResultCode"] = "A1001",
                        ["apiErrorMsg"] = reason,
                        ["apiResultData"] = new JObject { ["success"] = false, ["errorMsg"] = reason }.ToString()
                    });
                    return;
                }
                var number = StandInWaybill.Number("SF", text, 13);
                var result = new JObject
                {
                    ["success"] = true,
                    ["errorCode"] = "S0000",
                    ["msgData"] = new JObject
                    {
                        ["orderId"] = order["orderId"],
                        ["waybillNoInfoList"] = new JArray(new JObject { ["waybillType"] = 1, ["waybillNo"] = number }),
                        ["routeLabelInfo"] = new JArray(new JObject { ["routeLabelData"] = new JObject { ["twoDimensionCode"] = number } })
                    }
                };
                await StandInWaybill.Answer(context, new JObject
                {
                    ["apiResultCode"] = "A1000",
                    ["apiErrorMsg"] = "",
                    ["apiResponseID"] = form["requestID"].ToString(),
                    ["apiResultData"] = result.ToString(Newtonsoft.Json.Formatting.None)
                });
            });
            app.MapPost(Path + "/kdgj/order", async (HttpContext context) =>
            {
                var text = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
                var order = StandInWaybill.Parse(text);
                if (order == null)
                {
                    await StandInWaybill.Answer(context, new JObject { ["succ"] = "fail", ["msg"] = "the order is not a JSON object" });
                    return;
                }
                var number = StandInWaybill.Number("SF", text, 13);
                await StandInWaybill.Answer(context, new JObject
                {
                    ["succ"] = "ok",
                    ["msg"] = "",
                    ["result"] = new JObject
                    {
                        ["orderId"] = order["orderId"],
                        ["waybillNoInfoList"] = new JArray(new JObject { ["waybillType"] = 1, ["waybillNo"] = number }).ToString(Newtonsoft.Json.Formatting.None),
                        ["twoDimensionCode"] = number
                    }
                });
            });
        }

        /// <summary>
        /// The route query (serviceCode EXP_RECE_SEARCH_ROUTES, msgData { trackingNumber [..], checkPhoneNo }): one route
        /// per number, the parcel's receipt at the time an SF stand-in gave the number; a number none gave, or a query
        /// without numbers, is refused in the answer's errorMsg.
        /// </summary>
        private static Task AnswerRoutes(HttpContext context, string requestId, JObject query)
        {
            var numbers = (query?["trackingNumber"] as JArray)?.Select(n => (string)n).ToList();
            var unknown = numbers == null || numbers.Count == 0 ? "no trackingNumber" : numbers.FirstOrDefault(n => StandInWaybill.IssuedAt(n) == null);
            var result = unknown != null
                ? new JObject { ["success"] = false, ["errorCode"] = "8150", ["errorMsg"] = "no route for " + unknown }
                : new JObject
                {
                    ["success"] = true,
                    ["errorCode"] = "S0000",
                    ["msgData"] = new JObject
                    {
                        ["routeResps"] = new JArray(numbers.Select(n => new JObject
                        {
                            ["mailNo"] = n,
                            ["routes"] = new JArray(new JObject
                            {
                                ["acceptTime"] = StandInWaybill.IssuedAt(n).Value.ToString("yyyy-MM-dd HH:mm:ss"),
                                ["acceptAddress"] = "",
                                ["remark"] = "waybill " + n + " received",
                                ["opCode"] = "50"
                            })
                        }))
                    }
                };
            return StandInWaybill.Answer(context, new JObject
            {
                ["apiResultCode"] = "A1000",
                ["apiErrorMsg"] = "",
                ["apiResponseID"] = requestId,
                ["apiResultData"] = result.ToString(Newtonsoft.Json.Formatting.None)
            });
        }

        private static XDocument ReadXml(string xml)
        {
            try
            {
                return string.IsNullOrWhiteSpace(xml) ? null : XDocument.Parse(xml);
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
