// Stand-in for an outside server: the KuaiDiNiao (kdniao) e-waybill service that
// src/ThreeCarrierInterface/CarrierApi_KuaiDiNiao (ThreeCarrierInterfaceService.GetWayBill's default client, for
// a PLATFORM_INTERFACE_ID no other case names) posts to at the carrier interface's CARRIER_INTERFACE_URL (or the
// carrier's INTERFACE_URL): a form with RequestData (the order JSON), RequestType 1007, DataSign and DataType,
// which can't be had. The host maps it at this machine; the address is data. It checks no key or sign: it
// answers the order it is sent (Success true, Order { OrderCode and ShipperCode echoed, LogisticCode drawn from
// the RequestData text }), the fields the client reads; a form without RequestData as a JSON object, or with
// another RequestType, is refused (Success false, ResultCode, Reason).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class KuaiDiNiaoStandIn
    {
        public const string Path = "/Carriers/KDNiao/order";

        public static void MapKuaiDiNiaoStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var requestData = form["RequestData"].ToString();
                var order = StandInWaybill.Parse(requestData);
                JObject answer;
                if (order == null || form["RequestType"] != "1007")
                {
                    answer = new JObject { ["Success"] = false, ["ResultCode"] = "105", ["Reason"] = "RequestData or RequestType is not valid" };
                }
                else
                {
                    var placed = new JObject
                    {
                        ["OrderCode"] = order["OrderCode"], ["ShipperCode"] = order["ShipperCode"],
                        ["LogisticCode"] = StandInWaybill.Number("KN", requestData)
                    };
                    answer = new JObject { ["Success"] = true, ["ResultCode"] = "100", ["Order"] = placed };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
