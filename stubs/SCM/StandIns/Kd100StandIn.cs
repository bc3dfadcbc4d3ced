// Stand-in for an outside server: kuaidi100's route query (the parcel tracking service), which can't be had. The host
// maps it at this machine as {host}/Carriers/KD100/poll/query.do; a kuaidi100 carrier addresses it by its interface
// URL (data: carrier.INTERFACE_URL, else carrier_interface.CARRIER_INTERFACE_URL). Caller (src/ThreeCarrierInterface):
//   CarrierApi_KD100.GetKD100Route    POST, a form with customer, sign and param (JSON { com, num, resultv2 })
//                                     -> { message "ok", nu, com, ischeck, data [{ time, ftime, context, areaCode, areaName }] }
// It checks no customer or sign: it answers the route of a number a carrier stand-in gave (StandInWaybill keeps them),
// the parcel's receipt at the time the number was given; a number none gave, or a param it cannot read, is refused in
// the answer's message.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class Kd100StandIn
    {
        public const string Path = "/Carriers/KD100";

        public static void MapKd100StandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/poll/query.do", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var param = StandInWaybill.Parse(form["param"].ToString());
                var number = (string)param?["num"];
                var at = StandInWaybill.IssuedAt(number);
                if (at == null)
                {
                    await StandInWaybill.Answer(context, new JObject { ["result"] = false, ["returnCode"] = "500", ["message"] = "no route for " + (number ?? "an empty num") });
                    return;
                }
                var time = at.Value.ToString("yyyy-MM-dd HH:mm:ss");
                await StandInWaybill.Answer(context, new JObject
                {
                    ["message"] = "ok",
                    ["nu"] = number,
                    ["com"] = param["com"],
                    ["ischeck"] = "0",
                    ["state"] = "0",
                    ["status"] = "200",
                    ["data"] = new JArray(new JObject { ["time"] = time, ["ftime"] = time, ["context"] = "waybill " + number + " received", ["areaCode"] = "", ["areaName"] = "" })
                });
            });
        }
    }
}
