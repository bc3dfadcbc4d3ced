// Stand-in for another system of the suite: the device control system (DEC, the gateway that passes device
// tasks on to WES/WCS, AGVs and other machines), which src/WebApiProxy/ThirdParty/DECClient.cs calls through
// ApiClient.Post2 at ApiUrls:SCM.DEC (POST {url}/{method}), and which can't be had. The host maps it at this
// machine. It commands no machine: it takes the tasks it is sent and answers that it accepted them.
// The request body is DECClient's envelope (DECArgs: Whs, TTID, Interface, Data = the task groups, one per
// equipment, each with its Tasks [{ Task, Details, Request }]); the answer is the envelope DECClient.Post reads
// (ApiResult<string>: resultCode 0 = success, flag true, data = the ids of the tasks it accepted, comma-joined):
//   WES/SendTask2Wcs        AGV tasks (equipment with a response identifier)  -> their DEVICE_INTERACTIVE_TASK_IDs
//   Outbound/HttpFeedback   other tasks (Interface "FeedbackTask2WCS")        -> their DEVICE_INTERACTIVE_TASK_IDs
// Customers' project APIs on the same gateway ("Pro/...") answer in the envelope their clients read:
//   Pro/Api/GetLoadOrderActualWeight   QUALADORService.GetLoadOrderActualWeight (DECClient; Data = { VIN_NUMBER }):
//                                      ApiResult<decimal>, data = the load order's weight in kg (100.00-4999.99),
//                                      drawn from the VIN it is sent (the same VIN, the same weight)
//   Pro/FeedbackApi/                   CALDEFEN's RecStatementPushProcess/PayStatementPushProcess (DECClient at the
//                                      host of setting SYS-CALDEFEN-10002; Interface = the BMS feedback, ExArg1 =
//                                      the statement id): ApiResult, data = the statement id it took
//   Pro/api/UpdateAppointmentOrderStatus/{apiKey}, Pro/api/UpdateShipmentAndSyncAsAppointment/{apiKey}
//                                      solviria's IxvitraDecClient (SyncPickTimeToTmsProcess: { extOrderId,
//                                      ppointmentDetailStatus, ... }; SyncPreallocateToTmsProcess: { shipment:
//                                      { shipmentGid, shipmentLine } }): CustomerApiResult, codeString "0",
//                                      DataObject = the waybill / shipment id it took; the key is not checked
// A request without the fields named is refused (resultCode / codeString 1, with the field in the message).
// Any other method is not served (404). The setting names this machine at the port of the host's settings; a
// host started on another port (Host:Port=0 picks a free one) points it at the port it listens on.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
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
            MapPro(app, "Pro/Api/GetLoadOrderActualWeight", request =>
            {
                var vin = (string)request["Data"]?["VIN_NUMBER"];
                if (string.IsNullOrEmpty(vin))
                    return Refused("VIN_NUMBER");
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(vin));
                return Accepted((10000 + BitConverter.ToUInt32(hash, 0) % 490000) / 100m);
            });
            MapPro(app, "Pro/FeedbackApi/", request =>
                string.IsNullOrEmpty((string)request["Interface"]) ? Refused("Interface")
                : string.IsNullOrEmpty((string)request["ExArg1"]) ? Refused("ExArg1") : Accepted((string)request["ExArg1"]));
            MapPro(app, "Pro/api/UpdateAppointmentOrderStatus/{apiKey}", request =>
                Customer(request, (string)request["extOrderId"], "extOrderId", "ppointmentDetailStatus"));
            MapPro(app, "Pro/api/UpdateShipmentAndSyncAsAppointment/{apiKey}", request =>
                Customer(request, (string)request["shipment"]?["shipmentGid"], "shipment.shipmentGid"));
            app.FollowListeningPort(Setting, trimEndSlash: false);
        }

        private static void MapPro(WebApplication app, string method, Func<JObject, JObject> answer)
        {
            app.MapPost(Path + method, async (HttpContext context) =>
            {
                var result = answer(JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()));
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(result.ToString());
            });
        }

        private static JObject Accepted(JToken data) => new JObject { ["flag"] = true, ["resultCode"] = 0, ["msg"] = "", ["data"] = data };

        private static JObject Refused(string field) => new JObject { ["flag"] = false, ["resultCode"] = 1, ["msg"] = field + " is empty" };

        /// <summary>The customer envelope (CustomerApiResult): the id taken, or a refusal naming the first empty field.</summary>
        private static JObject Customer(JObject request, string id, params string[] fields)
        {
            var missing = fields.FirstOrDefault(f => string.IsNullOrEmpty((string)request.SelectToken(f)));
            return missing == null
                ? new JObject { ["codeString"] = "0", ["msgString"] = "", ["DataObject"] = id }
                : new JObject { ["codeString"] = "1", ["msgString"] = missing + " is empty" };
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
