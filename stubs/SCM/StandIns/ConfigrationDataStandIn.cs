// Stand-in for another system of the suite: the configuration service's HTTP API (see ConfigrationStandIn.cs,
// which maps these paths with its own), for the records the service keeps. Its callers: SCMConfigrationClinet
// (ApiClient.Post, the argument in the envelope's "v"; the answer in the envelope, or as it is where the client
// passes isApis false: the billing and warehouse searches) and SCMConfigrationApiServiceClient (ServiceClient.Push:
// the request as it is, answered with { flag, msg, data }). Both at AppSettings:SCMConfigrationApiUrl.
// It keeps in SuiteStore what it is sent and answers the searches from what it keeps (SearchFilter applies the
// SearchParameters; a search over nothing kept answers an empty page). Records no call sends (billing parties and
// their print sites, warehouses, items, vendors, UDF fields, holidays, time frames, countries, ...) are the
// service's own master data: the host or a test puts them in SuiteStore; the warehouses also come from the host's
// settings (Suite:Warehouses) and the private system codes from Suite:Codes:PrivateSysCode.
//   BillingData/SearchBillingDataByPage, SearchBillingDataPrintSite   the settings' billing parties and print sites (TorbezaService invoices)
//   BillingInfo/SearchBillingInfoByPage, BillingInfo/Save             the invoice titles it is sent (one per INVOICE_TITLE)
//   BaseInfo/SearchWareHouseByPage                                    WareHouseQueryDTO, the settings' storage locations and warehouses
//   BaseInfo/SaveAttachment, CopyAttachment, Attachment/SaveSet;
//   BaseInfo/GetQueryAttachmentList, GetAttatchmentByQuery            the attachments (as BaseInfoServiceProxy keeps them)
//   Attachment/CreateAttachmentInfo(s), GetAttachmentWithAuthFilter   attachment files' records (by GUID; found by the fields the query sets);
//   Attachment/CheckAuthorized (accepts), GetAttachmentSettings(+Defaults)  the modules' attachment settings kept
//   BaseInfo/GetQueryPrivateSysCodeList, SearchPrivateSysCodeDatas    the private system codes of the settings
//   Udf/SaveUdfRecord, SearchUdfRecord, SearchUdfRecordSetLine        UDF values (one per TTID, TypeName, RecordID) and fields
//   Calvinix/InsertSerialMiddle, UpdateSerialMiddle, GetSerialMiddle  serial numbers (by GUID; an update sets the fields sent on the kept ones of its BAGCODE)
//   Api/Synchronization/SyncBatchItemStandard                         item standards (one per ItemGID; kept ones stay unless isCover)
//   and searches over what the host keeps: owners (the settings' Suite:Owners and SuiteOwner records), items, vendors, service providers, holidays by year, time frame
//   details by id, countries, package details, tax rates, drivers, car records, departments, product lines, serials.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Udf;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Mobile.DTO.Query;

namespace SCM.StandIns
{
    public static class ConfigrationDataStandIn
    {
        public static void MapConfigrationDataStandIn(this WebApplication app)
        {
            // Invoices: the billing party's data and print sites, the invoice titles.
            Map(app, "BillingData/SearchBillingDataByPage", v => Paged(SuiteSettings.BillingParties.Concat(SuiteStore.All<SuiteBillingData>()), v), true);
            Map(app, "BillingData/SearchBillingDataPrintSite", v => Paged(SuiteSettings.BillingPrintSites.Concat(SuiteStore.All<SuiteBillingPrintSite>()), v), true);
            Map(app, "BillingInfo/SearchBillingInfoByPage", v => Paged(SuiteStore.All<BillingInfoEditDTO>(), v), true);
            Map(app, "BillingInfo/Save", v => Keep(v.ToObject<BillingInfoEditDTO>(), b => b.INVOICE_TITLE) != null);
            // Warehouses (factory and storage location), kept ones and the settings' own.
            Map(app, "BaseInfo/SearchWareHouseByPage", v => Paged(SuiteStore.All<WareHouseQueryDTO>().Concat(SuiteSettings.WarehouseLocations)
                .Concat(SuiteSettings.Warehouses.Select(w => ObjectCopy.To<WareHouseQueryDTO>(w))), v), true);
            // Attachments.
            Map(app, "BaseInfo/SaveAttachment", v => SaveAttachments(v.ToObject<AttachmentEditDTO>()));
            Map(app, "BaseInfo/CopyAttachment", v => SaveAttachments(v.ToObject<AttachmentEditDTO>()));
            Map(app, "Attachment/SaveSet", v => SaveAttachments(v.ToObject<List<AttachmentEditDTO>>()?.ToArray()));
            Map(app, "BaseInfo/GetQueryAttachmentList", v => Paged(Attachments(), v));
            Map(app, "BaseInfo/GetAttatchmentByQuery", v => Paged(Attachments(), v));
            // Attachment files' records, and the settings of the modules that take them.
            Map(app, "Attachment/CreateAttachmentInfos", v => (v.ToObject<List<AttachmentInfoEditDTO>>() ?? new List<AttachmentInfoEditDTO>()).Select(KeepInfo).ToList());
            Map(app, "Attachment/CreateAttachmentInfo", v => KeepInfo(v.ToObject<AttachmentInfoEditDTO>()));
            Map(app, "Attachment/CheckAuthorized", v => null);
            Map(app, "Attachment/GetAttachmentWithAuthFilter", v => SuiteStore.All<AttachmentInfoEditDTO>().Where(i => Matches(i, v.ToObject<AttachmentInfoEditDTO>())).ToList());
            Map(app, "Attachment/GetAttachmentSettings", v => SearchFilter.Apply(SuiteStore.All<AttachmentSettingEditDTO>(), Search(v)));
            Map(app, "Attachment/GetAttachmentSettingDefaults", v => SearchFilter.Apply(SuiteStore.All<AttachmentSettingDefaultQueryDTO>(), Search(v)));
            // Private system codes.
            Map(app, "BaseInfo/GetQueryPrivateSysCodeList", v => Paged(PrivateSysCodes(), v));
            Map(app, "BaseInfo/SearchPrivateSysCodeDatas", v => Paged(PrivateSysCodes(), v));
            // User-defined fields and their values.
            Map(app, "Udf/SaveUdfRecord", v => Keep(v.ToObject<UdfRecordQueryDTO>(), r => r.TTID + "\n" + r.TypeName + "\n" + r.RecordID, r => r.RecordID).RecordID);
            Map(app, "Udf/SearchUdfRecord", v => Paged(SuiteStore.All<UdfRecordQueryDTO>(), v));
            Map(app, "Udf/SearchUdfRecordSetLine", v => Paged(SuiteStore.All<UdfRecordSetLineQueryDTO>(), v));
            Map(app, "Udf/SearchUdfResourceForQuery", v => Paged(SuiteStore.All<UdfResourceQueryDTO>(), v));
            // Calvinix's serial numbers of high-value goods.
            Map(app, "Calvinix/InsertSerialMiddle", v => KeepSerials(v, false));
            Map(app, "Calvinix/UpdateSerialMiddle", v => KeepSerials(v, true));
            Map(app, "Calvinix/GetSerialMiddle", v => Paged(SuiteStore.All<TTCalvinixSerialMiddleQueryDTO>(), v));
            // Item standards the WMS synchronizes (ServiceClient form).
            MapApi(app, "Api/Synchronization/SyncBatchItemStandard", SyncItemStandards);
            // Master data the host or a test keeps.
            Map(app, "BaseInfo/GetQueryItemModeList", v => Paged(SuiteStore.All<ItemQueryDTO>(), v));
            Map(app, "BaseInfo/SearchItems", v => Paged(SuiteStore.All<ItemQueryDTO>().Select(i => ObjectCopy.To<ItemAllQueryDTO>(i)), v));
            Map(app, "BaseInfo/GetQueryOwnerModeListNoCache", v => SearchFilter.Apply(SuiteSettings.Owners.Concat(SuiteStore.All<SuiteOwner>()), Search(v)));
            Map(app, "BaseInfo/GetQueryVendorModeList", v => Paged(SuiteStore.All<VendorEditDTO>(), v));
            Map(app, "BaseInfo/GetQueryServiceProviderModeList", v => Paged(SuiteStore.All<ServiceProviderQueryDTO>(), v));
            Map(app, "BaseInfo/GetHolidayByYears", v => SuiteStore.All<HolidayQueryDTO>().Where(h => DateTime.TryParse(h.HolidayDate, out var day) && Ids(v).Contains(day.Year.ToString())).ToList());
            Map(app, "BaseInfo/GetTimeFrameDetails", v => SuiteStore.All<TimeFrameDetailQueryDTO>().Where(d => Ids(v).Contains(d.TIME_FRAME_ID)).ToList());
            Map(app, "BaseInfo/GetCountryInfoList", v => Paged(SuiteStore.All<CountryInfoQueryDTO>(), v));
            Map(app, "BaseInfo/GetQueryPackageDetailConvertModeList", v => Paged(SuiteStore.All<PackageDetailQueryDTO>(), v));
            Map(app, "BaseInfo/GetTaxRates", v => Paged(SuiteStore.All<TaxRateQueryDTO>(), v));
            Map(app, "BaseInfo/GetDriverMstListByPage", v => Paged(SuiteStore.All<DriverMstQueryDTO>(), v));
            Map(app, "BaseInfo/GetCarInfoQueryDTOList", v => Paged(SuiteStore.All<CarInfoQueryDTO>(), v));
            Map(app, "BaseInfo/GetQueryDepartmentQueryDTOList", v => SearchFilter.Apply(SuiteStore.All<DepartmentQueryDTO>(), Search(v)));
            Map(app, "ProductLine/Search", v => Paged(SuiteStore.All<ProductLineQueryDTO>(), v));
            Map(app, "BaseInfo/GetQueryTtLfInvSerial", v => Paged(SuiteStore.All<TtLfInvSerialQueryDTO>(), v));
        }

        private static void Map(WebApplication app, string method, Func<JToken, object> answer, bool bare = false)
        {
            ConfigrationStandIn.Map(app, method, answer, bare);
        }

        /// <summary>The search the request carries; none (all records) when it carries nothing.</summary>
        private static SearchParameters Search(JToken v)
        {
            return v == null || v.Type == JTokenType.Null ? new SearchParameters() : v.ToObject<SearchParameters>();
        }

        /// <summary>The page the search selects, with its page information (PageResult: ListValue, Page).</summary>
        private static object Paged<T>(IEnumerable<T> rows, JToken v)
        {
            var parameters = Search(v);
            return new { ListValue = SearchFilter.Apply(rows, parameters), Page = parameters.PageInfo };
        }

        /// <summary>The attachments kept (here and by BaseInfoServiceProxy, in one list), in the form the searches answer.</summary>
        private static IEnumerable<AttachmentQueryDTO> Attachments()
        {
            return SuiteStore.All<AttachmentEditDTO>().Select(a => ObjectCopy.To<AttachmentQueryDTO>(a));
        }

        /// <summary>Keeps the record in place of the kept one with its key; a record without a key is refused.</summary>
        private static T Keep<T>(T record, Func<T, string> key, Func<T, string> required = null)
        {
            if (record == null || string.IsNullOrEmpty((required ?? key)(record)))
                throw new ArgumentException(typeof(T).Name + ": the record or its key is missing.");
            SuiteStore.Upsert(record, kept => key(kept) == key(record));
            return record;
        }

        /// <summary>Keeps the attachments as the base-data proxy does (a new GUID for one without).</summary>
        private static object SaveAttachments(params AttachmentEditDTO[] attachments)
        {
            if (attachments == null || attachments.Length == 0 || attachments.Any(a => a == null || string.IsNullOrEmpty(a.RELATED_KEY) && string.IsNullOrEmpty(a.RELATED_ID)))
                throw new ArgumentException("An attachment names no record it belongs to (RELATED_KEY, RELATED_ID).");
            foreach (var attachment in attachments)
                BaseInfoServiceProxy.GetInstance().SaveAttachment(attachment);
            return null;
        }

        /// <summary>Keeps the record of an attachment file (a new GUID for one without) and answers its GUID.</summary>
        private static string KeepInfo(AttachmentInfoEditDTO info)
        {
            if (info == null || string.IsNullOrEmpty(info.FILE_PATH))
                throw new ArgumentException("An attachment file names no file (FILE_PATH).");
            info.GUID = string.IsNullOrEmpty(info.GUID) ? Guid.NewGuid().ToString("N") : info.GUID;
            return Keep(info, i => i.GUID).GUID;
        }

        /// <summary>Whether the kept record has every text field the query sets (the business keys it names).</summary>
        private static bool Matches(AttachmentInfoEditDTO kept, AttachmentInfoEditDTO query)
        {
            return query != null && typeof(AttachmentInfoEditDTO).GetProperties().Where(f => f.PropertyType == typeof(string))
                .All(f => string.IsNullOrEmpty((string)f.GetValue(query)) || string.Equals((string)f.GetValue(query), (string)f.GetValue(kept), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The private system codes the settings list, one row per code type and code.</summary>
        private static List<PrivateSysCodeQueryDTO> PrivateSysCodes()
        {
            if (!SuiteSettings.Codes.TryGetValue(SuitePrivateSysCodeConverter.Kind, out var tables))
                return new List<PrivateSysCodeQueryDTO>();
            return tables.SelectMany(t => t.Value.Select(c => new PrivateSysCodeQueryDTO
            {
                CodeType = t.Key, CodeID = c.Key, CODE = c.Key, CodeName = c.Value, CodeNameEN = c.Value
            })).ToList();
        }

        /// <summary>
        /// Inserts the serial numbers (a new GUID for one without), or updates the kept ones with their BAGCODE with the
        /// fields sent (those not null; the others, and the plain numbers, stay); a serial without BAGCODE, or an update of one not kept, is refused.
        /// </summary>
        private static object KeepSerials(JToken v, bool update)
        {
            var serials = v.ToObject<List<TTCalvinixSerialMiddleQueryDTO>>() ?? new List<TTCalvinixSerialMiddleQueryDTO>();
            var kept = SuiteStore.All<TTCalvinixSerialMiddleQueryDTO>();
            if (serials.Any(s => s == null || string.IsNullOrEmpty(s.BAGCODE)) || update && serials.Any(s => !kept.Any(k => k.BAGCODE == s.BAGCODE)))
                throw new ArgumentException("SerialMiddle: a serial number without BAGCODE" + (update ? " or not kept." : "."));
            foreach (var serial in serials)
            {
                if (!update)
                {
                    serial.GUID = string.IsNullOrEmpty(serial.GUID) ? Guid.NewGuid().ToString("N") : serial.GUID;
                    Keep(serial, s => s.GUID);
                    continue;
                }
                foreach (var row in kept.Where(k => k.BAGCODE == serial.BAGCODE))
                    foreach (var field in typeof(TTCalvinixSerialMiddleQueryDTO).GetProperties()
                                 .Where(f => f.CanWrite && (!f.PropertyType.IsValueType || Nullable.GetUnderlyingType(f.PropertyType) != null) && f.GetValue(serial) != null))
                        field.SetValue(row, field.GetValue(serial));
            }
            return null;
        }

        /// <summary>Keeps the item standards (gross weight, volume per ItemGID); a kept one is replaced only when isCover.</summary>
        private static JObject SyncItemStandards(JObject request)
        {
            var standards = request["itemStandards"]?.ToObject<List<ItemStandardQueryDTO>>();
            if (standards == null || standards.Count == 0 || standards.Any(s => s == null || string.IsNullOrEmpty(s.ItemGID)))
                return new JObject { ["flag"] = false, ["msg"] = "itemStandards: an item standard without ItemGID." };
            var cover = request["isCover"]?.Value<bool>() ?? false;
            var kept = SuiteStore.All<ItemStandardQueryDTO>().Select(s => s.ItemGID).ToHashSet();
            var taken = standards.Where(s => cover || !kept.Contains(s.ItemGID)).ToList();
            foreach (var standard in taken)
                Keep(standard, s => s.ItemGID);
            return new JObject { ["flag"] = true, ["msg"] = string.Empty, ["data"] = string.Join(",", taken.Select(s => s.ItemGID)) };
        }

        /// <summary>The list of keys the request carries (none when it carries nothing).</summary>
        private static HashSet<string> Ids(JToken v)
        {
            return new HashSet<string>(v.Type == JTokenType.Array ? v.ToObject<List<string>>() : new List<string>());
        }

        /// <summary>Maps a path SCMConfigrationApiServiceClient posts its request to as it is, answered as it is.</summary>
        private static void MapApi(WebApplication app, string method, Func<JObject, JObject> answer)
        {
            app.MapPost(ConfigrationStandIn.Path.Substring(0, ConfigrationStandIn.Path.Length - "api/".Length) + method, async (HttpContext context) =>
            {
                var request = JObject.Parse(await new System.IO.StreamReader(context.Request.Body).ReadToEndAsync());
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer(request).ToString());
            });
        }
    }
}
