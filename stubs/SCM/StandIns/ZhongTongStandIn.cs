// Stand-in for an outside server: the ZTO (ZhongTong) order service that src/ThreeCarrierInterface/CarrierApi_ZTO
// (ThreeCarrierInterfaceService.GetWayBill, PLATFORM_INTERFACE_ID "ZTO") posts to at the carrier's INTERFACE_URL
// (the order JSON as the body, x-companyId and x-dataDigest headers), which can't be had. The host maps it at
// this machine; the address is data (the carrier row points at the host). It checks no company or digest: it
// answers with a billCode drawn from the order text it was sent (status true, result { billCode }), the fields
// the client reads; a body that is not a JSON object is refused (status false, the message).
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class ZhongTongStandIn
    {
        public const string Path = "/Carriers/ZTO/order";

        public static void MapZhongTongStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var order = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var answer = StandInWaybill.Parse(order) == null
                    ? new JObject { ["status"] = false, ["statusCode"] = "E001", ["message"] = "the order is not a JSON object" }
                    : new JObject { ["status"] = true, ["statusCode"] = "0", ["message"] = "ok", ["result"] = new JObject { ["billCode"] = StandInWaybill.Number("ZT", order) } };
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
