// Stand-in for an outside server: the customer ERP's stock query that the ERP stock pull
// (src/Inv/InvCompare/PullERPInvProcessor.GetERPInvData, reached from InvCompareAppService.PullERPInv) calls through
// HttpRequestHelper.GetWebResponse: a GET of erp_inv_compare_set.ERP_REQUEST_URL with the filled
// ERP_REQUEST_PARAMETER template as its query string. The address is data (the compare setting), which names this
// machine (http://<host>/ERP/inventory). It holds no stock and checks no account: it answers each request with one
// stock line for each SKU the parameter SKU_ID lists (comma-separated), each line carrying every parameter it was sent
// (SKU_ID the line's one) and an ERP_INV_QTY (0-999) drawn from that line (the same line, the same quantity), in
// {"success":true,"data":[...]}, from which the pull cuts the array holding its mapped fields; a request without
// SKU_ID is refused (success false, no data).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class ErpInvStandIn
    {
        public const string Path = "/ERP/inventory";

        public static void MapErpInvStandIn(this IEndpointRouteBuilder app)
        {
            app.MapGet(Path, async (HttpContext context) =>
            {
                var query = context.Request.Query;
                var skus = query["SKU_ID"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var lines = new JArray(skus.Select(sku =>
                {
                    var line = new JObject();
                    foreach (var pair in query)
                        line[pair.Key] = pair.Key == "SKU_ID" ? sku : pair.Value.ToString();
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(line.ToString(Newtonsoft.Json.Formatting.None)));
                    line["ERP_INV_QTY"] = BitConverter.ToUInt32(hash, 0) % 1000;
                    return line;
                }));
                var answer = new JObject { ["success"] = skus.Length > 0, ["data"] = lines };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
