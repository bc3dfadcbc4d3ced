// Stand-in for another system of the suite: the appointment management system (AMS: dock appointments and queues),
// which src/SCM/WMS7/Proxy/ThirdParty/SCMAMSClinet.cs calls through ApiClient.AmsPost / AmsGetTokenPost (and Qt2Api,
// which uses AmsPost) at AppSettings:SCMAMSApiUrl (POST {url}/api/{service}/{method}), and which can't be had. The
// host maps it at this machine. The request body is ApiClient's envelope (Args: the argument in "v", the AMS token in
// "tk"); the answer is the envelope ApiClient.NExecute reads (Result: the answer in "v", "c" 200 = success, else "c"
// 400 and "msg" the reason). It checks no token. It keeps in memory the appointments it was sent:
//   SCMBaseService/GetTokenBySsid        v = {ssid}  (ApiClient.GetAmsToken)      -> {Token} drawn from the ssid
//                                         (the client asks the OMS address for it when AppSettings:SCMOMSApiUrl or
//                                         ApiUrls:OMS is set, else this one)
//   SCMAppointmentService/SaveAppointmentOrderWithDetail  v = the order with Items (MitanoService.PushAppointmentToAMS)
//                                         -> {AppointmentOrderId} drawn from the order it was sent (same order, same id)
//   SCMAppointmentService/CancelAppointmentOrder  v = {Ids} (inbound/outbound order cancel) -> BatchResult, one result
//                                         per id: Type true for an appointment it holds (then cancelled), else false
//   SCMAppointmentService/ChangeAmsOrderDetailStatus, AodUnUnload, AodUnThrowOrder  v = {Ids, ...} (receipt arrival,
//                                         receiving and cancel) -> BatchResult, Type true for each id
//   SCMAppointmentService/GetDockList     v = SearchParameters (BaseInfoService.ExecAppoinment) -> {ListValue, Page}:
//                                         the docks it holds (the settings' Suite:Docks, and AmsDock records in SuiteStore) that the search selects
//   SCMAppointmentService/RENLAVIA_AppointmentQueueComplete  v = {equipmentId, queueDockId} (RENLAVIAService.ReleaseArea,
//                                         pick task completion) -> {equipmentId, queueDockId}
//   SCMAppointmentService/RENLAVIA_GetAppointmentQueueList   v = SearchParameters (RENLAVIAService.SearchDocks)
//                                         -> {ListValue, Page}: the queues it holds (none: no call sends it queues)
// A request without what the method needs (ssid, ExtOrderId and Items, Ids, queueDockId) is refused. Any other method
// is not served (404).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.StandIns
{
    public static class AmsStandIn
    {
        public const string Path = "/SCM.AMS.Apis/api/";
        public const string Setting = "AppSettings:SCMAMSApiUrl";

        /// <summary>The appointments it holds: id -> the order's ExtOrderId.</summary>
        private static readonly ConcurrentDictionary<string, string> Appointments = new ConcurrentDictionary<string, string>();

        public static void MapAmsStandIn(this WebApplication app)
        {
            Map(app, "SCMBaseService/GetTokenBySsid", v =>
            {
                var ssid = (string)v["ssid"];
                return string.IsNullOrEmpty(ssid) ? Refused("ssid is required") : Answer(new JObject { ["Token"] = "AMS" + Number(ssid) });
            });
            Map(app, "SCMAppointmentService/SaveAppointmentOrderWithDetail", v =>
            {
                var ext = (string)v["ExtOrderId"];
                if (string.IsNullOrEmpty(ext) || !((v["Items"] as JArray)?.Count > 0))
                    return Refused("ExtOrderId and Items are required");
                var id = "AP" + Number(v.ToString(Newtonsoft.Json.Formatting.None));
                Appointments[id] = ext;
                return Answer(new JObject { ["AppointmentOrderId"] = id });
            });
            Map(app, "SCMAppointmentService/CancelAppointmentOrder", v => Batch(v, id => Appointments.TryRemove(id, out _)));
            foreach (var method in new[] { "ChangeAmsOrderDetailStatus", "AodUnUnload", "AodUnThrowOrder" })
                Map(app, "SCMAppointmentService/" + method, v => Batch(v, id => true));
            Map(app, "SCMAppointmentService/GetDockList", v => Answer(Paged(v, SuiteSettings.Docks.Concat(SuiteStore.All<AmsDock>()))));
            Map(app, "SCMAppointmentService/RENLAVIA_AppointmentQueueComplete", v => string.IsNullOrEmpty((string)v["queueDockId"])
                ? Refused("queueDockId is required")
                : Answer(new JObject { ["equipmentId"] = v["equipmentId"], ["queueDockId"] = v["queueDockId"] }));
            Map(app, "SCMAppointmentService/RENLAVIA_GetAppointmentQueueList", v => Answer(Paged(v, Array.Empty<object>())));
            app.FollowListeningPort(Setting);
        }

        /// <summary>A BatchResult: one result per id of v.Ids, Type as done says; no ids is refused.</summary>
        private static JObject Batch(JToken v, Func<string, bool> done)
        {
            var ids = (v["Ids"] as JArray)?.Select(i => (string)i).Where(i => !string.IsNullOrEmpty(i)).ToList();
            if (ids == null || ids.Count == 0)
                return Refused("Ids are required");
            return Answer(new JObject
            {
                ["Result"] = new JArray(ids.Select(id =>
                {
                    var ok = done(id);
                    return new JObject { ["Id"] = id, ["Type"] = ok, ["Code"] = ok ? 0 : 1, ["Message"] = ok ? string.Empty : "Appointment " + id + " does not exist" };
                }))
            });
        }

        /// <summary>A page (PageResult) of the held records that the search it was sent selects.</summary>
        private static JObject Paged<T>(JToken v, IEnumerable<T> held)
        {
            var search = (v.Type == JTokenType.Object ? v.ToObject<SearchParameters>() : null) ?? new SearchParameters();
            var rows = SearchFilter.Apply(held, search);
            return new JObject { ["ListValue"] = JArray.FromObject(rows), ["Page"] = JToken.FromObject(search.PageInfo) };
        }

        /// <summary>A number drawn from the text (the same text, the same number).</summary>
        private static string Number(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
        }

        private static JObject Answer(JToken value)
        {
            return new JObject { ["v"] = value, ["c"] = StatusCodes.Status200OK, ["Success"] = true };
        }

        private static JObject Refused(string reason)
        {
            return new JObject { ["v"] = JValue.CreateNull(), ["c"] = StatusCodes.Status400BadRequest, ["Success"] = false, ["msg"] = reason };
        }

        private static void Map(WebApplication app, string method, Func<JToken, JObject> answer)
        {
            app.MapPost(Path + method, async (HttpContext context) =>
            {
                var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var request = string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text) as JObject ?? new JObject();
                var v = request["v"] ?? new JObject();
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer(v.Type == JTokenType.Null ? new JObject() : v).ToString());
            });
        }
    }
}
