// Stand-in for another system of the suite: the data-balance service that copies a module's records from one
// warehouse (region) to others, which src/WebApiProxy/ThirdParty/DataBalanceClient.cs calls through ApiClient.Post2
// at ApiUrls:SCM.DataBalance.WebApi (POST {url}/{method}, the options as the JSON body, the session in the "token"
// header), and which can't be had. The host maps it at this machine. It holds no warehouse data and copies nothing:
// it accepts a well-formed copy and answers as DataBalanceClient reads ({flag, v}):
//   CopyData/Execute  {TTId, ModuleId, FromRegion, ToRegion, DataIds, ...} (WhDataBalanceCopyBase.Copy)
//       -> flag true, v = the options it was sent; without TTId, ModuleId, FromRegion, ToRegion or DataIds, flag false
// Any other method is not served (404).
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class DataBalanceStandIn
    {
        public const string Path = "/SCM.DataBalance.WebApi/";
        public const string Setting = "ApiUrls:SCM.DataBalance.WebApi";

        public static void MapDataBalanceStandIn(this WebApplication app)
        {
            app.MapPost(Path + "CopyData/Execute", async (HttpContext context) =>
            {
                var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var options = string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text) as JObject ?? new JObject();
                var ok = new[] { "TTId", "ModuleId", "FromRegion", "ToRegion" }.All(k => !string.IsNullOrEmpty((string)options[k]))
                         && (options["DataIds"] as JArray)?.Count > 0;
                var answer = new JObject { ["flag"] = ok, ["v"] = ok ? options : JValue.CreateNull() };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
            app.FollowListeningPort(Setting);
        }
    }
}
