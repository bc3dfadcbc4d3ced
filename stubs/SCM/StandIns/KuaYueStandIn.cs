// Stand-in for an outside server: the KY (KuaYue) express open API that src/ThreeCarrierInterface/CarrierApi_KYSY
// (a ThreeCarrierInterfaceAPIProxy, registered as "KYSY") calls, which can't be had. The host maps it at this
// machine; the addresses are data: the token service at the interface setting AccessToken (the client's own
// override of its token address), the orders at the carrier interface's CARRIER_INTERFACE_URL.
//   token   JSON { appkey, appsecret } or { refresh_token }   -> code 0, success, data { token, expire_time,
//           refresh_token }, both drawn from the body it was sent; a body with neither is refused (6002)
//   orders  JSON body with token, sign, appkey and method headers -> code 0, success, data { success
//           [{ waybillNumber drawn from the body }] }; without a token header or a JSON body it is refused
//           (6003 / 6002, success false)
// It checks no key, secret or sign, and does not check that the token is one it gave.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class KuaYueStandIn
    {
        public const string TokenPath = "/Carriers/KYSY/token";

        public const string Path = "/Carriers/KYSY/router";

        public static void MapKuaYueStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(TokenPath, async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var request = StandInWaybill.Parse(body);
                if (string.IsNullOrEmpty((string)request?["appkey"]) && string.IsNullOrEmpty((string)request?["refresh_token"]))
                {
                    await StandInWaybill.Answer(context, new JObject { ["code"] = 6002, ["success"] = false, ["msg"] = "appkey or refresh_token is required" });
                    return;
                }
                var token = new JObject { ["token"] = StandInWaybill.Number("TK", body), ["expire_time"] = 7200, ["refresh_token"] = StandInWaybill.Number("RT", body) };
                await StandInWaybill.Answer(context, new JObject { ["code"] = 0, ["success"] = true, ["msg"] = "ok", ["data"] = token });
            });
            app.MapPost(Path, async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                JObject answer;
                if (string.IsNullOrEmpty(context.Request.Headers["token"]))
                {
                    answer = new JObject { ["code"] = 6003, ["success"] = false, ["msg"] = "token is required" };
                }
                else if (StandInWaybill.Parse(body) == null)
                {
                    answer = new JObject { ["code"] = 6002, ["success"] = false, ["msg"] = "the body is not a JSON object" };
                }
                else
                {
                    var data = new JObject
                    {
                        ["total"] = new JObject { ["successTotal"] = 1, ["unconfirmTotal"] = 0, ["failureTotal"] = 0 },
                        ["success"] = new JArray(new JObject { ["waybillNumber"] = StandInWaybill.Number("KY", body) })
                    };
                    answer = new JObject { ["code"] = 0, ["success"] = true, ["msg"] = "ok", ["data"] = data };
                }
                await StandInWaybill.Answer(context, answer);
            });
        }
    }
}
