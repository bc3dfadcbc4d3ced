// Stand-in for an outside server: the YT (YuanTong) carrier's e-waybill service that
// src/ThreeCarrierInterface/CarrierApi_YT (a ThreeCarrierInterfaceAPIProxy, registered as "YT") posts to at its
// carrier interface's CARRIER_INTERFACE_URL (a JSON body { timestamp, param, sign, format }), which can't be had.
// The host maps it at this machine; the address is data (the carrier interface row points at the host). It
// checks no sign: it answers with a mailNo drawn from the param text it was sent (success true), the field the
// client reads; a body without param is refused (success false, no mailNo, the reason).
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class YuanTongStandIn
    {
        public const string Path = "/Carriers/YT/waybill";

        public static void MapYuanTongStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var param = (string)StandInWaybill.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())?["param"];
                var answer = string.IsNullOrEmpty(param)
                    ? new JObject { ["success"] = false, ["code"] = "1001", ["reason"] = "param is empty" }
                    : new JObject { ["success"] = true, ["code"] = "0", ["reason"] = "ok", ["mailNo"] = StandInWaybill.Number("YT", param) };
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
