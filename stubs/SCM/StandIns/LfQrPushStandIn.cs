// Stand-in for an outside server: LF's QR-code platform, which takes the electronic-tag (TC QR) states the WMS
// pushes and which can't be had. Its caller is src/CustomsDeclaration/LF/SyncLFQrDatas/SyncLFQRPushService.PushDatas.cs
// SendDataAsync (from LFService.SyncPoQrDataAndSerialHistory, served as BaseInfoService.SyncPoQrDataAndSerialHistory),
// which posts { token, data: [ { qr, qr_status, sku_id, ... }, ... ] } as JSON to the job's Url (data the job is
// given, so the test points it at this host's /LF/QrPush) and counts only status "00" as taken. It keeps no
// codes and checks no token: a push whose data lists codes, each with its qr, is taken (status "00", count =
// the codes taken); any other push is refused (status "01") with a message saying why.
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class LfQrPushStandIn
    {
        public const string Path = "/LF/QrPush";

        public static void MapLfQrPushStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var codes = request["data"] as JArray;
                var taken = codes != null && codes.Count > 0 && codes.All(c => !string.IsNullOrEmpty((string)c["qr"]));
                var answer = new JObject
                {
                    ["status"] = taken ? "00" : "01",
                    ["msg"] = taken ? "" : "data lists no codes, or a code without qr",
                    ["count"] = taken ? codes.Count : 0
                };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
