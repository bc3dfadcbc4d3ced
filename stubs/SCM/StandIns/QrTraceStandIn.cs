// Stand-in for an outside server: the QR-code (RFID label) tracing platform that the QR status sync
// (BaseInfoService.SyncPoQrDataAndSerialHistory -> SyncPoQrData / SyncSerialHistory -> ExtSyncQrList -> SendDataAsync,
// src/BaseInfoService.23/25/27.cs) posts to, which can't be had. The address is data: the job parameter's Url
// (AutoSendRFIDQrStatusJobParam.Url), which names this machine (http://<host>/QrTrace/sync). The client posts JSON
// {access_token, datas: [ {qr, qr_status, ...} ]}, one batch per QR status, and reads "status" ("00" = taken, so it
// marks the batch's QR codes synced). It keeps nothing and checks no token: a batch with QR codes is taken
// ("00", with the number of codes taken); a body without any is refused ("01").
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class QrTraceStandIn
    {
        public const string Path = "/QrTrace/sync";

        public static void MapQrTraceStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var body = JToken.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JObject;
                var taken = (body?["datas"] as JArray ?? new JArray()).Count(d => !string.IsNullOrEmpty((string)d["qr"]));
                var answer = taken > 0
                    ? new JObject { ["status"] = "00", ["count"] = taken }
                    : new JObject { ["status"] = "01", ["msg"] = "no QR codes" };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
