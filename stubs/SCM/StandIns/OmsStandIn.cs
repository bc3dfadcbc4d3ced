// Stand-in for another system of the suite: the order management system (OMS), which can't be had. Its clients:
//   src/SCM/WMS7/Proxy/ThirdParty/OMSAPIServiceProxy.cs (and SCMOMSClient over it), at ApiUrls:OMS: POST
//     {url}/{path} with the envelope { tk, v }, after a token from SCMBaseService/GetTokenBySsid (v = the JSON
//     text { "Ssid": ... }); it reads { c, msg, v } and takes c "200" as success. SCMAMSClinet asks the same
//     token at {url}/api/SCMBaseService/GetTokenBySsid (v = { ssid }) and reads { c, Success, v };
//   stubs/SCM/WebWork/Jobs/UserJob/SolnoRen/DTO/OmsApiHelpper.cs, at Suite:Urls:Oms: POST {url}/{path} with
//     { v, tk, lg }; it reads { IsSuccess, msg, v };
//   src/SCM/WMS7/Proxy/CustomsDeclaration/TorbezaClient.cs, at the address of the system setting SYS-ZC-00004
//     (data: a test points it at this host, {host}/OMS): POST {url}/api/Invoice/{method} with { From, Url, Ctx,
//     Data }; it reads { code (0 = success), msg, Data }.
// The host maps it at this machine under /OMS; both address settings name it, and a host started on another
// port points them at the port it listens on (Suite:Urls:Oms also in SuiteSettings, which GetUrl reads).
// It keeps nothing and checks no token: it answers each call from what it is sent, success for a well-formed
// request and a refusal (c 400 / IsSuccess false / code 1, with the reason) for a malformed one:
//   SCMBaseService/GetTokenBySsid            a token drawn from the ssid (the same ssid, the same token)
//   SCMOMSService/SaveReceiptWithDetailBatch one result per receipt: UniqueId, ExtId (its external id), Type
//                                            (a receipt with external id, owner, warehouse and lines of a SKU
//                                            and a quantity above 0 is taken)
//   SCMOMSService/DeleteBillingReceivable, SCMOMSBillingService/DeleteBillingReceivable,
//   SCMOMSService/DeleteInvTransferForce     one result per id sent (Id, Type, Code 200; an empty id is refused)
//   SCMOMSService/SaveReceiptDifferenceOrder, UpdateReceiptUdf, UpdateOTransferUdf, AlreliaUpdateOrderUpReportQty,
//   SyncGlobalInventoryDetailByTransData     accepted when the key of the document is sent (ReceiptId,
//                                            OtransferId, PackId or outorder_code with its quantity, orderId
//                                            with its transactions)
//   SCMOMSService/SolviriaCreateMarketingOrder  the orders it refuses (none when each has an owner and lines)
//   SCMOMSService/TorbezaGetContractApplyList, BrinezoGetVendorSkuLotList  the OMS's own records, of which it
//                                            keeps none: an empty list
//   api/Invoice/GetInvoice                   the invoice request serial numbers (FPQQLSH) of the titles it takes
//   api/Invoice/CancelInvoice                the invoice code/number it cancels
// Any other path is not served (404).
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
    public static class OmsStandIn
    {
        public const string Path = "/OMS/";
        public const string Setting = "ApiUrls:OMS";
        public const string SuiteSetting = SuiteSettings.SectionName + ":Urls:Oms";

        public static void MapOmsStandIn(this WebApplication app)
        {
            Map(app, "SCMBaseService/GetTokenBySsid", Token);
            Map(app, "api/SCMBaseService/GetTokenBySsid", Token);
            Map(app, "SCMOMSService/SaveReceiptWithDetailBatch", v => Answer(new JObject { ["Result"] = new JArray(Items(v).Select(Receipt)) }));
            foreach (var path in new[] { "SCMOMSService/DeleteBillingReceivable", "SCMOMSBillingService/DeleteBillingReceivable", "SCMOMSService/DeleteInvTransferForce" })
                Map(app, path, Delete);
            Map(app, "SCMOMSService/SaveReceiptDifferenceOrder", v => Keyed(v, "ReceiptId", "LineDetail"));
            Map(app, "SCMOMSService/UpdateReceiptUdf", v => Keyed(v, "ReceiptId"));
            Map(app, "SCMOMSService/UpdateOTransferUdf", v => Keyed(v, "OtransferId"));
            Map(app, "SCMOMSService/AlreliaUpdateOrderUpReportQty", v => Has(v, "PackId") ? Keyed(v, "PackId", "CheckedQty") : Keyed(v, "outorder_code", "report_qty"));
            Map(app, "SCMOMSService/SyncGlobalInventoryDetailByTransData", v => Keyed(v, "orderId", "transType", "omsTransData"));
            Map(app, "SCMOMSService/SolviriaCreateMarketingOrder", v => Answer(new JArray(Items(v).Where(o => !Has(o, "OwnerId") || !Items(Get(o, "MarketingOrderDetails")).Any())
                .Select(o => new JObject { ["Type"] = false, ["Message"] = (string)Get(o, "MarketingOrderId") + ": no owner or no lines" }))));
            Map(app, "SCMOMSService/TorbezaGetContractApplyList", v => Answer(new JArray()));
            Map(app, "SCMOMSService/BrinezoGetVendorSkuLotList", v => Answer(new JArray()));
            MapInvoice(app, "GetInvoice", data =>
            {
                var titles = Items(Get(data, "InvoiceTitles")).ToList();
                return titles.Count > 0 && titles.All(t => Has(t, "FPQQLSH") && Items(Get(t, "Items")).Any())
                    ? string.Join(",", titles.Select(t => (string)Get(t, "FPQQLSH"))) : null;
            });
            MapInvoice(app, "CancelInvoice", data => Has(data, "fpDm") && Has(data, "fpHm") ? Get(data, "fpDm") + "/" + Get(data, "fpHm") : null);
            // Callbacks of the started event run in reverse order of registration: this one runs after the port-follow below.
            app.Lifetime.ApplicationStarted.Register(() => SuiteSettings.Urls[SCM.WebWork.Jobs.UserJob.SolnoRen.DTO.OmsApiHelpper.UrlName] = app.Configuration[SuiteSetting]);
            app.FollowListeningPort(Setting);
            app.FollowListeningPort(SuiteSetting);
        }

        /// <summary>The answer of a call: c 200 and the value, or c 400 and the reason (msg) when value is null.</summary>
        private static JObject Answer(JToken value, string refusal = "malformed request")
        {
            var ok = value != null;
            return new JObject { ["c"] = ok ? 200 : 400, ["Success"] = ok, ["IsSuccess"] = ok, ["msg"] = ok ? "" : refusal, ["v"] = value };
        }

        private static JObject Token(JToken v)
        {
            var ssid = (string)Get(v.Type == JTokenType.String ? JToken.Parse((string)v) : v, "Ssid");
            if (string.IsNullOrEmpty(ssid))
                return Answer(null, "no ssid");
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(ssid));
            return Answer(new JObject { ["Token"] = "OMS" + Convert.ToHexString(hash, 0, 12) });
        }

        private static JObject Receipt(JToken receipt)
        {
            var head = Get(receipt, "ReceiptDTO");
            var lines = Items(Get(receipt, "ReceiptDetailList")).ToList();
            var taken = Has(receipt, "UniqueId") && new[] { "ExternalReceiptId", "OwnerId", "WhId" }.All(f => Has(head, f))
                        && lines.Count > 0 && lines.All(l => Has(l, "SkuId") && (decimal?)Get(l, "OrderQty") > 0);
            return new JObject { ["UniqueId"] = Get(receipt, "UniqueId"), ["ExtId"] = Get(head, "ExternalReceiptId"), ["Type"] = taken };
        }

        private static JObject Delete(JToken v)
        {
            var ids = Items(Get(v, "Ids")).ToList();
            if (ids.Count == 0)
                return Answer(null, "no ids");
            return Answer(new JObject
            {
                ["Result"] = new JArray(ids.Select(id => string.IsNullOrEmpty((string)id)
                    ? new JObject { ["Id"] = id, ["Type"] = false, ["Code"] = 400, ["Message"] = "empty id" }
                    : new JObject { ["Id"] = id, ["Type"] = true, ["Code"] = 200, ["Message"] = "" }))
            });
        }

        /// <summary>Accepted (the document's key as the value) when every named field is sent, non-empty.</summary>
        private static JObject Keyed(JToken v, params string[] fields)
        {
            var missing = fields.Where(f => !Has(v, f)).ToList();
            return missing.Count == 0 ? Answer(Get(v, fields[0])) : Answer(null, "missing " + string.Join(", ", missing));
        }

        private static void Map(WebApplication app, string path, Func<JToken, JObject> answer)
        {
            app.MapPost(Path + path, async (HttpContext context) =>
            {
                JObject reply;
                try
                {
                    reply = answer(JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())["v"] ?? JValue.CreateNull());
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    reply = Answer(null, "the request is not JSON");
                }
                await Write(context, reply);
            });
        }

        private static void MapInvoice(WebApplication app, string method, Func<JToken, string> taken)
        {
            app.MapPost(Path + "api/Invoice/" + method, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var data = taken(Get(request, "Data"));
                await Write(context, new JObject { ["code"] = data != null ? 0 : 1, ["msg"] = data != null ? "" : "malformed " + method, ["Data"] = data });
            });
        }

        private static async System.Threading.Tasks.Task Write(HttpContext context, JObject answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(answer.ToString());
        }

        /// <summary>A field of an object, its name in any case (the clients send Pascal or camel case).</summary>
        private static JToken Get(JToken token, string name)
        {
            return (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Has(JToken token, string name)
        {
            var value = Get(token, name);
            return value != null && value.Type != JTokenType.Null && !(value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)value))
                   && !(value is JArray array && array.Count == 0);
        }

        private static System.Collections.Generic.IEnumerable<JToken> Items(JToken token)
        {
            return token as JArray ?? new JArray();
        }
    }
}
