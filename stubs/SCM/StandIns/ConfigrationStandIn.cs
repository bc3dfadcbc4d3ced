// Stand-in for another system of the suite: the configuration service's HTTP API, which
// src/SCM/WMS7/Proxy/ThirdParty/SCMConfigrationClinet.cs calls through ApiClient.Post at
// AppSettings:SCMConfigrationApiUrl (POST {url}/api/{controller}/{method}), and which can't be had.
// The host maps it at this machine. The request body is ApiClient's envelope (the argument in "v"); the answer
// is the envelope ApiClient.NExecute reads (the answer in "v", "c" 200, "Success" true; as it is for a call made
// with isApis false). It answers from the host's settings ("Suite" section) the methods the VAS orders and the
// scheduled jobs call:
//   BaseInfo/GetVasClassList  v = SearchParameters -> the VAS classes ("Suite:VasClasses") the search selects
//   TriggerSetting/Search     v = SearchParameters -> the timers ("Suite:TriggerSettings") the search selects
// and, in ConfigrationDataStandIn.cs, the records it keeps. Any other method is not served (404). A host started
// on another port than the setting names points it at the port it listens on, as RoleManageStandIn does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class ConfigrationStandIn
    {
        public const string Path = "/SCM.Configration.Apis/api/";
        public const string Setting = "AppSettings:SCMConfigrationApiUrl";

        public static void MapConfigrationStandIn(this WebApplication app)
        {
            Map(app, "BaseInfo/GetVasClassList", v => SearchFilter.Apply(Listed<SuiteVasClass>(app, "VasClasses"), v.ToObject<Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters>()));
            Map(app, "TriggerSetting/Search", v => SearchFilter.Apply(Listed<SuiteTriggerSetting>(app, "TriggerSettings"), v.ToObject<Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters>()));
            app.MapConfigrationDataStandIn();
            app.FollowListeningPort(Setting);
        }

        /// <summary>The records the "Suite" settings list under the name; none when it is absent.</summary>
        private static List<T> Listed<T>(WebApplication app, string name)
        {
            return app.Configuration.GetSection(SuiteSettings.SectionName + ":" + name).Get<List<T>>() ?? new List<T>();
        }

        /// <summary>
        /// Maps the method. Its answer goes in the envelope ApiClient.NExecute reads ("v", "c" 200, "Success" true),
        /// or, for a call the client makes with isApis false, as it is. A request the answer refuses (ArgumentException)
        /// gets "c" 400 and the reason in "msg", or HTTP 400 with the reason as ExceptionMessage.
        /// </summary>
        internal static void Map(WebApplication app, string method, Func<JToken, object> answer, bool bare = false)
        {
            app.MapPost(Path + method, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                JToken result;
                try
                {
                    var value = answer(request["v"] ?? JValue.CreateNull());
                    var token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                    result = bare ? token : new JObject { ["v"] = token, ["c"] = StatusCodes.Status200OK, ["Success"] = true };
                }
                catch (ArgumentException refused)
                {
                    if (bare)
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    result = bare ? new JObject { ["Message"] = refused.Message, ["ExceptionMessage"] = refused.Message }
                                  : new JObject { ["v"] = JValue.CreateNull(), ["c"] = StatusCodes.Status400BadRequest, ["Success"] = false, ["msg"] = refused.Message };
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString());
            });
        }
    }
}
