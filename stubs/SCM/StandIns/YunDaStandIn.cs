// Stand-in for an outside server: the YunDa (yunda) carrier's e-waybill service that
// src/ThreeCarrierInterface/CarrierApi_YD (a ThreeCarrierInterfaceAPIProxy, registered as "yunda") posts to at
// its carrier interface's CARRIER_INTERFACE_URL + "createBmOrder" (the orders JSON as the body, app-key, sign and
// req-time headers), which can't be had. The host maps it at this machine; the address is data (the carrier
// interface row points at the host). It checks no key or sign: it answers the orders it is sent with one
// waybill (YunDaBaseResponse: result true, data [{ mail_no drawn from the orders text, status "1" }]), the fields
// the client reads; a body that is not a JSON object is refused (result false).
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class YunDaStandIn
    {
        public const string Path = "/Carriers/YD/";

        public static void MapYunDaStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "createBmOrder", async (HttpContext context) =>
            {
                var orders = await new StreamReader(context.Request.Body).ReadToEndAsync();
                if (StandInWaybill.Parse(orders) == null)
                {
                    await StandInWaybill.Answer(context, new JObject { ["result"] = false, ["code"] = "1001", ["message"] = "orders is not a JSON object" });
                    return;
                }
                var wayBill = new JObject { ["mail_no"] = StandInWaybill.Number("YD", orders), ["status"] = "1", ["msg"] = "ok" };
                await StandInWaybill.Answer(context, new JObject { ["result"] = true, ["code"] = "0000", ["message"] = "ok", ["data"] = new JArray(wayBill) });
            });
        }
    }
}
