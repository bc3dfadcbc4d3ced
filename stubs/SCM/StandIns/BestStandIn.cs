// Stand-in for an outside server: the Best (BaiShi) carrier's waybill service that
// src/ThreeCarrierInterface/CarrierApiBest.cs posts to - CarrierApi_BestKD (registered as "BestKD", express,
// serviceType KD_WAYBILL_APPLY_NOTIFY) and CarrierApi_BestKY (registered as "BestKY", freight, serviceType
// KY_WAYBILL_APPLY_NOTIFY) - at the carrier interface's CARRIER_INTERFACE_URL (a form with partnerID,
// serviceType, sign and bizData), which can't be had. The host maps it at this machine; the address is data (the
// carrier interface row points at the host). It checks no partner or sign: it answers with a waybill number drawn
// from the bizData text it was sent, in the reply each service type's client reads (KD: result true,
// EDIPrintDetailList [{ mailNo }]; KY: result true, EDIPrintDetailList { EDIPrintDetail [{ parentWaybillCode }] });
// a form without bizData or with another service type is refused (result false, errorCode, errorDescription).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class BestStandIn
    {
        public const string Path = "/Carriers/Best/waybill";

        public static void MapBestStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var serviceType = form["serviceType"].ToString();
                var bizData = form["bizData"].ToString();
                JObject answer;
                if (string.IsNullOrEmpty(bizData) || (serviceType != "KD_WAYBILL_APPLY_NOTIFY" && serviceType != "KY_WAYBILL_APPLY_NOTIFY"))
                {
                    answer = new JObject { ["result"] = false, ["errorCode"] = "S01", ["errorDescription"] = "bizData or serviceType is not valid" };
                }
                else if (serviceType == "KD_WAYBILL_APPLY_NOTIFY")
                {
                    answer = new JObject { ["result"] = true, ["EDIPrintDetailList"] = new JArray(new JObject { ["mailNo"] = StandInWaybill.Number("BK", bizData) }) };
                }
                else
                {
                    var detail = new JObject { ["parentWaybillCode"] = StandInWaybill.Number("BY", bizData) };
                    answer = new JObject { ["result"] = true, ["EDIPrintDetailList"] = new JObject { ["EDIPrintDetail"] = new JArray(detail) } };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
