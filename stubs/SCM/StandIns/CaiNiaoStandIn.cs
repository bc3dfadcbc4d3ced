// Stand-in for an outside server: the CaiNiao logistics platform's e-waybill services, which can't be had. The host
// maps it at this machine; the carrier interface's CARRIER_INTERFACE_URL (the carrier's INTERFACE_URL for the older
// client) names one of its two gateways:
//   RouterPath, the open-platform router (form or query system parameters, the API named by "method"):
//     cainiao.waybill.ii.get - posted as a form with param_waybill_cloud_print_apply_new_request by
//       src/FENLARIA/WMS7/Service/ThreeCarrierInterface/CarrierAPI_CaiNiaoNew (platform CAINIAO) and by
//       src/ThreeCarrierInterface/CarrierApi_CaiNiao through src/SCM.WMS7.DTO/Api/CaiNiaoUtil.Post. It answers
//       cainiao_waybill_ii_get_response.modules.waybill_cloud_print_response, one entry for each of the request's
//       trade_order_info_dtos: its object_id, a waybill_code drawn from that entry's text and print_data naming both.
//     cainiao.focp.deliveryonlyorder.create - the JSON delivery order posted as the body by
//       src/ThreeCarrierInterface/CarrierApi_CaiNiaoTP (platform CAINIAO_TP). It answers flag "success" with the
//       deliveryOrderCode it was sent and one package whose mailNo is drawn from the body and whose
//       extendProps.printData names it.
//   LinkPath, the link gateway (form logistic_provider_id, logistics_interface, data_digest), posted by
//     src/ThreeCarrierInterface/CarrierApi_CaiNiaoExpress (platform CAINIAO_EXPRESS, TMS_WAYBILL_NOTIFY). It answers
//     success with one waybillNoInfoList entry whose waybillNo is drawn from logistics_interface.
// The same text gives the same number. It checks no account, session or signature; a request without its business
// data, or for another API, is refused in the form each client reads (error_response, flag "failure", success false).
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class CaiNiaoStandIn
    {
        public const string RouterPath = "/CaiNiao/router/rest";

        public const string LinkPath = "/CaiNiao/link";

        public static void MapCaiNiaoStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(RouterPath, async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                var method = context.Request.Query["method"].ToString();
                if (string.IsNullOrEmpty(method))
                    method = form?["method"].ToString();
                JObject answer;
                if (method == "cainiao.waybill.ii.get")
                    answer = WaybillGet(form?["param_waybill_cloud_print_apply_new_request"].ToString());
                else if (method == "cainiao.focp.deliveryonlyorder.create")
                    answer = DeliveryOrderCreate(await new StreamReader(context.Request.Body).ReadToEndAsync());
                else
                    answer = Error("22", "Invalid method", "isv.invalid-method", "API " + method + " is not served");
                await StandInWaybill.Answer(context, answer);
            });
            app.MapPost(LinkPath, async (HttpContext context) =>
            {
                var order = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync())["logistics_interface"].ToString() : null;
                var answer = string.IsNullOrEmpty(order)
                    ? new JObject { ["success"] = false, ["errorCode"] = "S01", ["errorMsg"] = "logistics_interface is required" }
                    : new JObject { ["success"] = true, ["waybillNoInfoList"] = new JArray(new JObject { ["waybillNo"] = StandInWaybill.Number("CL", order) }) };
                await StandInWaybill.Answer(context, answer);
            });
        }

        /// <summary>A waybill for each trade order of the apply request.</summary>
        private static JObject WaybillGet(string request)
        {
            var orders = StandInWaybill.Parse(request)?["trade_order_info_dtos"] as JArray;
            if (orders == null || orders.Count == 0)
                return Error("40", "Missing required arguments", "isv.missing-parameter", "trade_order_info_dtos is required");
            var modules = new JArray(orders.Select(order =>
            {
                var code = StandInWaybill.Number("CN", order.ToString(Formatting.None));
                var objectId = (string)order["object_id"];
                return new JObject
                {
                    ["object_id"] = objectId,
                    ["waybill_code"] = code,
                    ["print_data"] = new JObject { ["waybillCode"] = code, ["objectId"] = objectId }.ToString(Formatting.None)
                };
            }));
            return new JObject
            {
                ["cainiao_waybill_ii_get_response"] = new JObject
                {
                    ["modules"] = new JObject { ["waybill_cloud_print_response"] = modules },
                    ["request_id"] = Guid.NewGuid().ToString("N")
                }
            };
        }

        /// <summary>One package with its mail number for the delivery order of the body.</summary>
        private static JObject DeliveryOrderCreate(string body)
        {
            var order = StandInWaybill.Parse(body)?["deliveryOrder"] as JObject;
            if (order == null)
                return new JObject { ["flag"] = "failure", ["code"] = "400", ["message"] = "deliveryOrder is required" };
            var mailNo = StandInWaybill.Number("CP", body);
            return new JObject
            {
                ["flag"] = "success",
                ["code"] = "0",
                ["message"] = "",
                ["deliverOrderCode"] = order["deliveryOrderCode"],
                ["packageList"] = new JArray(new JObject
                {
                    ["mailNo"] = mailNo,
                    ["extendProps"] = new JObject { ["printData"] = new JObject { ["mailNo"] = mailNo, ["deliveryOrderCode"] = order["deliveryOrderCode"] }.ToString(Formatting.None) }
                })
            };
        }

        private static JObject Error(string code, string msg, string subCode, string subMsg)
        {
            return new JObject { ["error_response"] = new JObject { ["code"] = code, ["msg"] = msg, ["sub_code"] = subCode, ["sub_msg"] = subMsg } };
        }
    }
}
