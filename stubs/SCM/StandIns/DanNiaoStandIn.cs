// Stand-in for an outside server: the DANNIAO carrier's e-waybill service that
// src/ThreeCarrierInterface/CarrierApi_DANNIAO.GetWayBill posts to (a form with logistic_provider_id,
// logistics_interface and data_digest, at the carrier's INTERFACE_URL), which can't be had. The host maps it
// at this machine. It checks no account or digest: it answers each request with a waybill number drawn from
// the logistics_interface text it was sent (the same text, the same number), as success and mailNo, the
// fields the client reads; a request without logistics_interface is refused (success false).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class DanNiaoStandIn
    {
        public const string Path = "/DanNiao/waybill";

        public static void MapDanNiaoStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var order = form["logistics_interface"].ToString();
                var answer = new JObject { ["success"] = !string.IsNullOrEmpty(order) };
                if (!string.IsNullOrEmpty(order))
                {
                    answer["mailNo"] = StandInWaybill.Number("DN", order);
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
