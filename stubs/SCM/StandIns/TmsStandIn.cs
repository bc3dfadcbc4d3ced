// Stand-in for another system of the suite: the transport management system (TMS), which can't be had. The service
// calls its three HTTP services through src/SCM/WMS7/Proxy/ThirdParty/TMS*ServiceClient (ServiceClient.Push: POST
// {url}/{path}, the argument as the JSON body) at the setting ApiUrls:TMS = {this machine}/SCM.TMS7.WebApi, the
// other two with "SCM.TMS7.WebApi" replaced by SCM.TMS7.Apis and SCM.TMS7.OpenApi. The host maps it at this machine.
// It keeps in memory the orders and seals it is sent (a later search reads them back) and answers in the envelope
// each client reads; it checks no token.
//   WebApi  Order/SaveOrderInfo        {orderInfo, tk} (MIBENEX SyncOrderProcess, SyncDataToTmsProcess): keeps the order
//           under its ORDER_ID, open (STATUS/STATUS_CODE "10")           -> ApiResult data = the ORDER_ID
//   WebApi  Order/UpdateOrderInfo      {orderInfo, tk} (MIBENEX SyncOrderDetailProcess): adds the fields and lines to
//           the kept order; an order it does not hold is refused      -> ApiResult data = the ORDER_ID
//   WebApi  Order/GetOrderListByPage   {search, tk} (MIBENEXService.CheckTMSOrderStatus, SyncOrderDetailProcess)
//                                                                        -> ApiResult data = PageOf {total, list}
//   WebApi  Customization/UpdateShipmentAndOrderByCOrderNo {token, EXTERNAL_ORDER_ID, ITEMS} (AlreLia
//           ShippingDataToTmsProcess)                                  -> ApiResult data = ApiResult (flag, data = the id)
//   WebApi  Customization/WmsPickDetailAreaIdToTms {ORDER_ID, OPERATE_TYPE, DETAILS (PICK_ID, SKU_ID, LOC, ZONE_ID,
//           AREA_ID, QTY), tk} (MivirioService.WmsPickDetailAreaIdToTms, on each allocation and its cancel): keeps the
//           last areas and operation it was sent for the order                    -> ApiResult data = the ORDER_ID
//   Apis    api/Jalvavia/JalvaviaSealSearch {tk, param} (LoadOrderService seals) -> Result v = {ListValue, Page} of the
//           seals it was sent before
//   Apis    api/Jalvavia/UpdateJalvaviaSeal {tk, param = seals} (LoadOrderService.UpdateTmsSeal): keeps them under their
//           SEAL_NUMBER                                                -> ApiResult data = the seal numbers
//   OpenApi v2/ShipmentSvc/UpdateShipmentActualLoading {ShipmentNo, OrderNoList} (MIBENEX SyncOrderHistoryProcess,
//           SyncDataToTmsProcess)                                      -> ResultOfOpenApi data = the ShipmentNo
// A request without the key these paths need (ORDER_ID, EXTERNAL_ORDER_ID and ITEMS, ShipmentNo and OrderNoList) is
// refused (flag false with a message). Any other path is not served (404).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.StandIns
{
    public static class TmsStandIn
    {
        public const string WebApi = "/SCM.TMS7.WebApi/";
        public const string Apis = "/SCM.TMS7.Apis/";
        public const string OpenApi = "/SCM.TMS7.OpenApi/";
        public const string Setting = "ApiUrls:TMS";

        /// <summary>An order the TMS holds: its keys, status and what it was sent.</summary>
        public class TmsOrder
        {
            public string ORDER_ID { get; set; }
            public string C_ORDER_NO { get; set; }
            public string STATUS { get; set; }
            public string STATUS_CODE { get; set; }
            public JObject Info { get; set; }
        }

        /// <summary>A seal the TMS holds, by the fields the seal search selects on (it keeps no DOMAIN: the seals' fields carry none).</summary>
        public class TmsSeal
        {
            public string SEAL_NUMBER { get; set; }
            public string SEAL_STATUES { get; set; }
            public string SEAL_TYPE { get; set; }
            public string ISVIRTUALSEAL { get; set; }
            public string LOAD_ID { get; set; }
            public string REMARK { get; set; }
            public string TRC_NUMBER { get; set; }
            public JObject Info { get; set; }
        }

        private static readonly ConcurrentDictionary<string, TmsOrder> Orders = new ConcurrentDictionary<string, TmsOrder>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, TmsSeal> Seals = new ConcurrentDictionary<string, TmsSeal>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, JObject> PickAreas = new ConcurrentDictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        public static void MapTmsStandIn(this WebApplication app)
        {
            Map(app, WebApi + "Order/SaveOrderInfo", body => Flagged(SaveOrder(body["orderInfo"] as JObject, false)));
            Map(app, WebApi + "Order/UpdateOrderInfo", body => Flagged(SaveOrder(body["orderInfo"] as JObject, true)));
            Map(app, WebApi + "Order/GetOrderListByPage", body =>
            {
                var rows = SearchFilter.Apply(Orders.Values.OrderBy(o => o.ORDER_ID), Search(body["search"]));
                return Flagged((new JObject { ["total"] = rows.Count, ["list"] = new JArray(rows.Select(Row)) }, null));
            });
            Map(app, WebApi + "Customization/UpdateShipmentAndOrderByCOrderNo", body =>
            {
                var id = (string)body["EXTERNAL_ORDER_ID"];
                var ok = !string.IsNullOrEmpty(id) && (body["ITEMS"] as JArray)?.Count > 0;
                return ok ? Flagged((new JObject { ["flag"] = true, ["resultCode"] = 0, ["data"] = id }, null)) : Flagged((null, "EXTERNAL_ORDER_ID and ITEMS are required"));
            });
            Map(app, WebApi + "Customization/WmsPickDetailAreaIdToTms", body =>
            {
                var id = (string)body["ORDER_ID"];
                if (string.IsNullOrEmpty(id))
                    return Flagged((null, "ORDER_ID is required"));
                PickAreas[id] = body;
                return Flagged((id, null));
            });
            Map(app, Apis + "api/Jalvavia/JalvaviaSealSearch", body =>
            {
                var search = Search(body["param"]);
                var rows = SearchFilter.Apply(Seals.Values.OrderBy(s => s.SEAL_NUMBER), search);
                return new JObject { ["v"] = new JObject { ["ListValue"] = new JArray(rows.Select(s => s.Info)), ["Page"] = JToken.FromObject(search.PageInfo) }, ["c"] = StatusCodes.Status200OK };
            });
            Map(app, Apis + "api/Jalvavia/UpdateJalvaviaSeal", body =>
            {
                var seals = (body["param"] as JArray ?? new JArray()).OfType<JObject>().Where(s => !string.IsNullOrEmpty((string)s["SEAL_NUMBER"])).ToList();
                foreach (var seal in seals)
                    Seals[(string)seal["SEAL_NUMBER"]] = Seal(seal);
                return Flagged((string.Join(",", seals.Select(s => (string)s["SEAL_NUMBER"])), null));
            });
            Map(app, OpenApi + "v2/ShipmentSvc/UpdateShipmentActualLoading", body =>
            {
                var shipment = (string)body["ShipmentNo"];
                var ok = !string.IsNullOrEmpty(shipment) && (body["OrderNoList"] as JArray)?.Count > 0;
                return new JObject { ["flag"] = ok, ["data"] = ok ? shipment : null, ["errorCode"] = ok ? null : "400", ["errorMessage"] = ok ? null : "ShipmentNo and OrderNoList are required" };
            });
            app.FollowListeningPort(Setting);
        }

        /// <summary>Keeps (or, with update, adds to) the order under its ORDER_ID; the id, or the reason it was refused.</summary>
        private static (JToken, string) SaveOrder(JObject info, bool update)
        {
            var id = (string)info?["ORDER_ID"];
            if (string.IsNullOrEmpty(id))
                return (null, "ORDER_ID is required");
            if (update)
            {
                if (!Orders.TryGetValue(id, out var held))
                    return (null, "Order " + id + " does not exist");
                lock (held)
                    held.Info.Merge(info, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
                return (id, null);
            }
            Orders.AddOrUpdate(id, _ => new TmsOrder { ORDER_ID = id, C_ORDER_NO = (string)info["C_ORDER_NO"], STATUS = "10", STATUS_CODE = "10", Info = info },
                (_, held) => { held.Info = info; return held; });
            return (id, null);
        }

        private static JObject Row(TmsOrder order)
        {
            var row = (JObject)order.Info.DeepClone();
            row["ORDER_ID"] = order.ORDER_ID;
            row["STATUS"] = order.STATUS;
            row["STATUS_CODE"] = order.STATUS_CODE;
            return row;
        }

        private static TmsSeal Seal(JObject info)
        {
            var seal = info.ToObject<TmsSeal>();
            seal.Info = info;
            return seal;
        }

        private static SearchParameters Search(JToken search)
        {
            return (search == null || search.Type == JTokenType.Null ? null : search.ToObject<SearchParameters>()) ?? new SearchParameters();
        }

        /// <summary>The ApiResult envelope: flag and data on success, flag false and the message on refusal.</summary>
        private static JObject Flagged((JToken data, string refusal) answer)
        {
            var ok = answer.refusal == null;
            return new JObject { ["flag"] = ok, ["resultCode"] = ok ? 0 : 1, ["msg"] = answer.refusal, ["data"] = answer.data };
        }

        private static void Map(WebApplication app, string path, Func<JObject, JObject> answer)
        {
            app.MapPost(path, async (HttpContext context) =>
            {
                var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text) as JObject ?? new JObject();
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer(body).ToString());
            });
        }
    }
}
