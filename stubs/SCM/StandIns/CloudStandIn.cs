// Stand-in for another system of the suite: the cloud service (tenants, content resources, report templates), which
// src/SCM/WMS7/Proxy/ThirdParty/SCMCloudClinet.cs calls through ApiClient.Post at AppSettings:SCMCloudApiUrl
// (POST {url}/api/{controller}/{method}), and which can't be had. The host maps it at this machine. The request body
// is ApiClient's envelope (the argument in "v"); the answer is the envelope ApiClient.NExecute reads (the answer in
// "v", "c" 200 = success, else "c" 400 and "msg" the reason). Only the method a served path calls:
//   SysContentResource/GetViewTextByKey  v = [resource key, language] (BaseInfoService.GetConvertWMSConvertLanguage)
//       -> the text of the key: the key itself, as the suite's resources give it here (C.R returns its key);
//          a request without a key is refused
// GetUdfReoprt (src/Reoprt/UdfReoprtProcessor.cs) is not served: nothing in the tree calls that processor, and the
// reports it runs are templates the cloud holds. Any other method is not served (404).
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class CloudStandIn
    {
        public const string Path = "/SCM.Cloud.Apis/api/";
        public const string Setting = "AppSettings:SCMCloudApiUrl";

        public static void MapCloudStandIn(this WebApplication app)
        {
            app.MapPost(Path + "SysContentResource/GetViewTextByKey", async (HttpContext context) =>
            {
                var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var request = string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text) as JObject ?? new JObject();
                var key = (request["v"] as JArray)?.Select(t => (string)t).FirstOrDefault();
                var answer = string.IsNullOrEmpty(key)
                    ? new JObject { ["v"] = JValue.CreateNull(), ["c"] = StatusCodes.Status400BadRequest, ["Success"] = false, ["msg"] = "resource key is required" }
                    : new JObject { ["v"] = key, ["c"] = StatusCodes.Status200OK, ["Success"] = true };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
            app.FollowListeningPort(Setting);
        }
    }
}
