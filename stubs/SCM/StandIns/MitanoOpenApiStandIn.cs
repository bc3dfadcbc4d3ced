// Stand-in for an outside server: Mitano's interface platform (OpenApi), which passes WMS tasks on to the
// customer's WCS (the machines that store and fetch pallets) and which can't be had. Its caller is
// src/CustomsDeclaration/MitanoService.6.cs OpenApiPost (from InvCountGrant), which posts an OpenApiRequest as
// JSON (Whs, TTID, Interface "SendTaskToWCS", ExArg1 = the device task id, ExArg2 = the warehouse, ExArg3 = the
// task's line ids) to {SYS-Mitano-10004}/Outbound/HttpFeedback; the setting is data (sys_setting), so the test
// data points it at this host's /Mitano/OpenApi. It commands no machine: a request naming its interface and
// task is accepted, answered as ApiResult<string> (flag true, resultCode 0) whose data is the WCS answer the
// client reads ({"stateCode":"0","errMsg":""}); a request without them gets an empty data and a msg saying
// what is missing, which the client raises.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class MitanoOpenApiStandIn
    {
        public const string Path = "/Mitano/OpenApi";

        public static void MapMitanoOpenApiStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/Outbound/HttpFeedback", async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var missing = string.IsNullOrEmpty((string)request["Interface"]) ? "Interface" : string.IsNullOrEmpty((string)request["ExArg1"]) ? "ExArg1" : null;
                var wcs = new JObject { ["stateCode"] = "0", ["errMsg"] = "" };
                var answer = new JObject
                {
                    ["flag"] = missing == null,
                    ["resultCode"] = missing == null ? 0 : 1,
                    ["msg"] = missing == null ? "" : missing + " is empty",
                    ["data"] = missing == null ? wcs.ToString(Newtonsoft.Json.Formatting.None) : ""
                };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
