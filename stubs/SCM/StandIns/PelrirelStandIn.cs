// Stand-in for outside servers: PELRIREL's interface platform and its pallet-warehouse WCS, which can't be had.
// Callers: src/CustomsDeclaration/PELRIRELService.8.cs ReplenishmentLpnCallOut posts
// { WarehouseCode, OwnerId, cmd "FeedbackHalfLpnTask", TaskId, Url = the WCS address } through ServiceClient.Push
// to the address of system code SubModuleThreadsCount/InterfaceUrl and reads an ApiResult (resultCode 0 =
// success, msg); src/CustomsDeclaration/PELRIRELService.10.cs ReceiptConfirm posts { lpn_id, inbound_position,
// udf1..udf5 } to SubModuleThreadsCount/ReceiptConfirmUrl (the WCS) and reads { status "Y" = accepted, message }.
// Both addresses are data (sys_code_detail), so the test data points them at this host's /Pelrirel/Interface
// and /Pelrirel/WCS/ReceiptConfirm. It commands no machine: a request naming its command and task (platform) or
// its pallet and inbound position (WCS) is accepted, echoing the task id or pallet; one without them is refused
// with a message saying what is missing.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace SCM.StandIns
{
    public static class PelrirelStandIn
    {
        public const string Path = "/Pelrirel";

        public static void MapPelrirelStandIn(this IEndpointRouteBuilder app)
        {
            app.MapPost(Path + "/Interface", async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var missing = Missing(request, "cmd", "TaskId");
                await Answer(context, new JObject
                {
                    ["flag"] = missing == null,
                    ["resultCode"] = missing == null ? 0 : 1,
                    ["msg"] = missing == null ? "" : missing + " is empty",
                    ["data"] = (string)request["TaskId"]
                });
            });
            app.MapPost(Path + "/WCS/ReceiptConfirm", async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var missing = Missing(request, "lpn_id", "inbound_position");
                await Answer(context, new JObject
                {
                    ["status"] = missing == null ? "Y" : "N",
                    ["message"] = missing == null ? "" : missing + " is empty",
                    ["lpn_id"] = (string)request["lpn_id"]
                });
            });
        }

        /// <summary>The first of the named fields the request leaves empty, else null.</summary>
        private static string Missing(JObject request, params string[] fields)
        {
            foreach (var field in fields)
                if (string.IsNullOrEmpty((string)request[field]))
                    return field;
            return null;
        }

        private static System.Threading.Tasks.Task Answer(HttpContext context, JObject answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(answer.ToString());
        }
    }
}
