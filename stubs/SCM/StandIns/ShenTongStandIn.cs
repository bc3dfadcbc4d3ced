// Stand-in for an outside server: the STO (ShenTong) open platform that src/ThreeCarrierInterface/CarrierApi_STO
// (a ThreeCarrierInterfaceAPIProxy, registered as "STO"; GetWebResponse, GetWayBill and Print) posts to at the
// carrier interface's CARRIER_INTERFACE_URL (or the carrier's INTERFACE_URL), a form with content, data_digest,
// api_name, from_appkey, from_code, to_appkey and to_code, which can't be had. The host maps it at this
// machine; the address is data. It checks no key or digest:
//   api_name OMS_EXPRESS_ORDER_CREATE              -> success true, data { waybillNo drawn from the content }
//   api_name WUYOU_CLOUD_PRINTING_BATCH_PRINT_TASKS -> success true (a print it accepts; it prints nothing)
// a form without content or with another api_name is refused (success false, errorCode, errorMsg).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class ShenTongStandIn
    {
        public const string Path = "/Carriers/STO/open";

        public static void MapShenTongStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var content = form["content"].ToString();
                var apiName = form["api_name"].ToString();
                JObject answer;
                if (string.IsNullOrEmpty(content) || (apiName != "OMS_EXPRESS_ORDER_CREATE" && apiName != "WUYOU_CLOUD_PRINTING_BATCH_PRINT_TASKS"))
                {
                    answer = new JObject { ["success"] = false, ["errorCode"] = "S01", ["errorMsg"] = "content or api_name is not valid" };
                }
                else if (apiName == "OMS_EXPRESS_ORDER_CREATE")
                {
                    answer = new JObject { ["success"] = true, ["data"] = new JObject { ["waybillNo"] = StandInWaybill.Number("ST", content) } };
                }
                else
                {
                    answer = new JObject { ["success"] = true };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
