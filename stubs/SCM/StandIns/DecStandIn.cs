// Stand-in for another system of the suite: the device control system (DEC, the gateway that passes device
// tasks on to WES/WCS, AGVs and other machines), which src/WebApiProxy/ThirdParty/DECClient.cs calls through
// ApiClient.Post2 at ApiUrls:SCM.DEC (POST {url}/{method}), and which can't be had. The host maps it at this
// machine. It commands no machine: it takes the tasks it is sent and answers that it accepted them.
// The request body is DECClient's envelope (DECArgs: Whs, TTID, Interface, Data = the task groups, one per
// equipment, each with its Tasks [{ Task, Details, Request }]); the answer is the envelope DECClient.Post reads
// (ApiResult<string>: resultCode 0 = success, flag true, data = the ids of the tasks it accepted, comma-joined):
//   WES/SendTask2Wcs        AGV tasks (equipment with a response identifier)  -> their DEVICE_INTERACTIVE_TASK_IDs
//   Outbound/HttpFeedback   other tasks (Interface "FeedbackTask2WCS")        -> their DEVICE_INTERACTIVE_TASK_IDs
// Any other method is not served (404). The setting names this machine at the port of the host's settings; a
// host started on another port (Host:Port=0 picks a free one) points it at the port it listens on.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class DecStandIn
    {
        public const string Path = "/SCM.DEC/";
        public const string Setting = "ApiUrls:SCM.DEC";

        public static void MapDecStandIn(this WebApplication app)
        {
            Map(app, "WES/SendTask2Wcs");
            Map(app, "Outbound/HttpFeedback");
            app.FollowListeningPort(Setting, trimEndSlash: false);
        }

        private static void Map(WebApplication app, string method)
        {
            app.MapPost(Path + method, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var accepted = (request["Data"] as JArray ?? new JArray())
                    .SelectMany(group => group["Tasks"] as JArray ?? new JArray())
                    .Select(task => (string)task["Task"]?["DEVICE_INTERACTIVE_TASK_ID"])
                    .Where(id => !string.IsNullOrEmpty(id));
                var result = new JObject { ["flag"] = true, ["resultCode"] = 0, ["msg"] = "", ["data"] = string.Join(",", accepted) };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString());
            });
        }
    }
}
