// Stand-in for an outside server: Calvinix's interface platform that posts WMS receipts into its U9 ERP, which
// can't be had. Its caller is src/CustomsDeclaration/CalvinixService.cs SyncTriggerReceiptTransfer, which posts
// { WH_ID, TT_ID, OrderType ("FeedbackReceiptU9", or "FeedbackInvCountReceipt" for count receipts), OrderId =
// the receipt ids, comma-joined } through ServiceClient.Push to the address of system code
// SubModuleThreadsCount/InterfaceUrl (InvCountInterfaceUrl for count receipts) and reads an ApiResult (flag =
// posted, msg). The addresses are data (sys_code_detail), so the test data points them at this host's
// /Calvinix/U9. It keeps no ledger: a request naming its order type and receipts is posted (flag true, data =
// the receipt ids it posted); one without them is refused (flag false) with a message saying what is missing.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class CalvinixU9StandIn
    {
        public const string Path = "/Calvinix/U9";

        public static void MapCalvinixU9StandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var missing = string.IsNullOrEmpty((string)request["OrderType"]) ? "OrderType" : string.IsNullOrEmpty((string)request["OrderId"]) ? "OrderId" : null;
                var answer = new JObject
                {
                    ["flag"] = missing == null,
                    ["resultCode"] = missing == null ? 0 : 1,
                    ["msg"] = missing == null ? "" : missing + " is empty",
                    ["data"] = missing == null ? (string)request["OrderId"] : null
                };
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer.ToString());
            });
        }
    }
}
