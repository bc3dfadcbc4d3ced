// Stand-in for an outside server: a customer's serial-number parsing web API, which a serial rule line names
// (serial_rule_detail.API_ADDRESS, PROCESS_LOGIC_SC "CustomizedAPI", IS_PARSED "Y") and which
// src/SerialRuleService.SerialAnalysisDataByRuleDetail calls through IExtendThirdPartyProcessor / RestAPIDataValue
// (POST of {SerialNo, WhGid}, the scanned text and the warehouse), which can't be had. The address is data, which
// names this machine (http://<host>/SerialParse/analysis). It keeps nothing and checks nothing: it answers
// {SerialNos: [...]}, the field GenerateSerialAnalysisApiParams reads, with the serials the scan holds - the scanned
// text cut at commas, each piece trimmed (an empty scan holds none, which the rule then reports as not parsed).
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class SerialParseApiStandIn
    {
        public const string Path = "/SerialParse/analysis";

        public static void MapSerialParseApiStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var request = JToken.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JObject;
                var scan = (string)request?["SerialNo"] ?? "";
                var serials = scan.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(new JObject { ["SerialNos"] = new JArray(serials.Cast<object>().ToArray()) }.ToString());
            });
        }
    }
}
