/*
 * Synchronises a batch of SKU edit objects into one warehouse's master data: sku, alias, barcode,
 * barcode list, rule, UDF, pack and vendor-link rows. All SKU classes and lot templates are paged
 * into memory first, then the existing rows for the incoming SKUs are fetched per owner. Each item
 * is validated against those sets and either updates the matching fetched row in place or queues a
 * new row, while rows to delete go into separate lists. With isBatch false the queues are written
 * and committed after every item; with isBatch true they are written once after the loop. Every
 * item gets at least one SyncResult, and a background task then seeds sku_stat rows for SKU ids
 * that have none.
 */
using System;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.License;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common;
using System.Net.Mail;
using Newtonsoft.Json.Linq;
using System.Data;
using Quantum.Framework;
using SCM.Contract.Config.DTO;
using Quantum.FrameWorkCore.WebUI.PlugIn.Common.DTO;
using Quantum.FrameWorkCore.WebUI;
using WmsAutoMapper;
using System.IO;
using SCM.WMS7.Service.PrintTemplate;
using SCM.Contract.Media.Service.WebAPI;
using SCM.Contract.Cloud.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using System.Xml.Serialization;
using SCM.WMS7.Service.PrintTmpt;
using System.Collections.Concurrent;
using Dapper.SqlBuilder;
using SCM.WMS7.Service.MasterData;
using WMSAPI.services.WMSSTORE;
using SCM.WMS7.DTO.Edit.CrossBorder;
using MySqlConnector;
using Dapper;
using Quantum.FrameWorkCore.ExceptionEx.Common.Models;
using Quantum.FrameWorkCore.SystemFramework;
using System.Data.Common;
using UnitOfWork = Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService,IInternalBaseInfoService
    {
        /// <summary>
        /// 商品同步接口 V2版本 新增对三层商品分类的支持 (推荐)
        /// </summary>
        /// <returns>
        /// <see cref="SyncResult"/>
        /// </returns>
        private List<SyncResult> SyncSku(List<object> objList, SCM.RoleManage.DTO.WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid,bool isBatch)
        {
            // Applies the caller's login user and session id first, ahead of building the
            // warehouse child container and resolving anything from it.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> result = new List<SyncResult>();
            // WhConfigDto is passed by ref, so this call may replace it, and every later WH_GID
            // read uses whatever it leaves there. The child container is disposed when the method
            // returns.
            using var container = UnityTool.GetCreateChildContainer(ref WhConfigDto);
            // The unit of work, the helpers and every repository used below come from this one
            // context. The as-cast yields null if the context is of another type, and the next
            // line would then throw.
            var wmsWorkContext = container.WorkContext as IWmsWorkContext;
            // Filled with the request's owner ids before the item loop and asked once per item
            // through GetOwner; a null answer fails that item.
            var cacheOwner = wmsWorkContext.Resolve<CacheOwnerInfo>();
            var skuRepository = wmsWorkContext.Resolve<CrudRepository<sku>>();
            var ownerRepository = wmsWorkContext.Resolve<CrudRepository<owner>>();
            var skuclassRepository = wmsWorkContext.Resolve<CrudRepository<sku_class>>();
            var lottempRepository = wmsWorkContext.Resolve<CrudRepository<lot_template>>();
            var skualiasRepository = wmsWorkContext.Resolve<CrudRepository<sku_alias>>();
            var skubarcodeRepository = wmsWorkContext.Resolve<CrudRepository<sku_barcode>>();
            var skubarcodelistRepository = wmsWorkContext.Resolve<CrudRepository<sku_barcode_list>>();
            var skuudfRepository = wmsWorkContext.Resolve<CrudRepository<sku_udf>>();
            var skuruleRepository = wmsWorkContext.Resolve<CrudRepository<sku_rule>>();
            var skupackRepository = wmsWorkContext.Resolve<CrudRepository<sku_pack>>();
            var packRepository = wmsWorkContext.Resolve<CrudRepository<pack>>();
            var vendorRepository = wmsWorkContext.Resolve<CrudRepository<vendor>>();
            var skuVendorRepository = wmsWorkContext.Resolve<CrudRepository<sku_related_vendor>>();
            // Receives every Add/RemoveRange below and persists them with Commit. Existing rows
            // found below are changed in place and never passed to an Add call.
            var uow = wmsWorkContext.Resolve<UnitOfWork>();
            var messageTool = wmsWorkContext.Resolve<MessageTool>();
            var skuService = wmsWorkContext.Resolve<SkuService>();
            // Registered once, before the loop makes any per-item SavePostEventLog call.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.CONFIGRATION_SYNC_SKU);
            SearchParameters searchParametersClass = new SearchParameters();
            // The page size must stay equal to the 500 in the stop test below. For 1,234 classes
            // the pages hold 500, 500 and 234, and the short third page ends the loop. For exactly
            // 1,000 classes a third, empty page is read and the Any check stops it.
            searchParametersClass.PageInfo.PageSize = 500;
            // A fixed sort field keeps page boundaries stable, so no class is skipped or read
            // twice between pages.
            searchParametersClass.PageInfo.SortField = "SKU_CLASS_ID";
            var centerskuclassModelListSDK = new List<sku_class>();
            while (true)
            {
                // The whole class table ends up in memory because items are matched against it by
                // id, including the parent lookup for the third class level.
                var tmpList = skuclassRepository.GetByPage(searchParametersClass).ToList();
                if (!tmpList.Any()) break;
                centerskuclassModelListSDK.AddRange(tmpList);
                // A short page means the table is exhausted, which saves one more empty query.
                if (tmpList.Count < 500) break;
                searchParametersClass.PageInfo.CurrentPage += 1;
            }

            // Same paging pattern as the class table; lot templates are only checked for existence
            // by id.
            SearchParameters searchParametersLottemp = new SearchParameters();
            searchParametersLottemp.PageInfo.PageSize = 500;
            var centerlottemplateModelListSDK = new List<lot_template>();
            searchParametersLottemp.PageInfo.SortField = "LOT_TEMPLATE_ID";
            while (true)
            {
                var tmpList = lottempRepository.GetByPage(searchParametersLottemp).ToList();
                if (!tmpList.Any()) break;
                centerlottemplateModelListSDK.AddRange(tmpList);
                if (tmpList.Count < 500) break;
                searchParametersLottemp.PageInfo.CurrentPage += 1;
            }
            
            // A null or empty objList skips all work, including the background sku_stat task, and
            // the method returns an empty result.
            if (objList != null && objList.Count > 0)
            {
                var now = DateTime.Now;
                // A direct cast: any element that is not a SkuEditDTO throws here, outside the
                // per-item try, and the whole call fails. The GroupBy is deferred, so it is
                // evaluated again each time ownerIds is enumerated, including inside the
                // background task.
                var ownerIds = objList.Select(n => (SkuEditDTO)n).GroupBy(n => n.OWNER_ID);
                // Only the distinct owner keys are passed, so the cache is primed once before any
                // per-item GetOwner call.
                cacheOwner.AddOwners(ownerIds.Select(n => n.Key).ToArray());
                // The rows already stored for the incoming SKUs, loaded owner by owner below and
                // then searched in memory inside the item loop.
                var skuList = new List<sku>();
                var skuAliasList = new List<sku_alias>();
                var skuBarcodeList = new List<sku_barcode>();
                var skuBarcodeListList = new List<sku_barcode_list>();
                var skuRuleList = new List<sku_rule>();
                var skuUdfList = new List<sku_udf>();
                var skuPackList = new List<sku_pack>();
                // Stays null until the single pack query after the owner loop.
                List<pack> packList = null;
                var vendorList = new List<vendor>();
                var skuVendorList = new List<sku_related_vendor>();
                // New rows waiting to be written. In per-item mode they are flushed and cleared
                // after each item; in batch mode they accumulate until the one write after the
                // loop.
                var insertSkuList = new List<sku>();
                var insertSkuAliasList = new List<sku_alias>();
                var insertSkuBarcodeList = new List<sku_barcode>();
                var insertSkuBarcodeListLIst = new List<sku_barcode_list>();
                var insertSkuRuleList = new List<sku_rule>();
                var insertSkuUdfList = new List<sku_udf>();
                var insertSkuPackList = new List<sku_pack>();
                var insertVendorList = new List<vendor>();
                var insertSkuVendorList = new List<sku_related_vendor>();
                // Holds GUIDs of sku_barcode_list rows, which are deleted through the repository
                // by GUID. The two delete lists below hold entities that are removed through the
                // DataContext.
                var deleteSkuBarcodeList = new List<string>();
                List<sku_pack> deleteSkuPackList = new List<sku_pack>();
                List<sku_related_vendor> deleteSkuVendorList = new List<sku_related_vendor>();
                // Collects every pack code the request mentions, from header PACK_IDs, SkuPackList
                // entries and the "STD" fallback, so that one query loads them all.
                var allPackIds = new List<string>();
                var vendorIds = new List<string>();
                // Runs eight queries per owner, each limited to that owner's SKU ids. Two owners
                // therefore cost 16 queries, however many SKUs they carry.
                foreach (var kv in ownerIds)
                {
                    var ownerId = kv.Key;
                    var skuIds = kv.Select(n => n.SKU_ID).ToArray();
                    var packIds = kv.Select(n => n.PACK_ID).Distinct().ToList();
                    // "STD" is always requested because both item packs and SkuPackList entries
                    // fall back to it when empty or unknown.
                    if (!packIds.Contains("STD")) packIds.Add("STD");
                    skuList.AddRange(skuRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuAliasList.AddRange(skualiasRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuRuleList.AddRange(skuruleRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuBarcodeList.AddRange(skubarcodeRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuBarcodeListList.AddRange(skubarcodelistRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuUdfList.AddRange(skuudfRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    skuPackList.AddRange(skupackRepository.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)));
                    // Items without a SkuPackList are filtered out before flattening so that a
                    // null list does not throw.
                    allPackIds.AddRange(kv.Where(n => n.SkuPackList != null).SelectMany(m => m.SkuPackList).Select(l => l.PACK_ID));
                    allPackIds.AddRange(packIds);
                    vendorIds.AddRange(kv.Where(n => n.SkuRelatedVendorList != null).SelectMany(m => m.SkuRelatedVendorList).Select(l => l.VENDOR_ID));
                    skuVendorList.AddRange(skuVendorRepository.GetByQuery((p) => p.OWNER_ID == ownerId && skuIds.Contains(p.SKU_ID)).ToList());
                }
                // Every incoming item is turned into barcode-list rows and added to the pool of
                // existing barcodes. The duplicate checks and removal passes below therefore also
                // see the barcodes of the request itself. These rows are only used for lookups and
                // are never queued for insert.
                var skuBarList = WmsAutoMapper.Mapper.Map<List<SkuEditDTO>, List<sku_barcode>>(objList.Select(n => (SkuEditDTO)n).ToList());
                skuBarcodeListList.AddRange(GetSkuBarcodeList(skuBarList, wmsWorkContext));
                allPackIds = allPackIds.Distinct().ToList();
                // Rows are matched by PACK_CODE, which is the value callers send, while the item
                // later carries the matched row's PACK_ID.
                packList = packRepository.GetByQuery(n => allPackIds.Contains(n.PACK_CODE));
                vendorIds = vendorIds.Distinct().ToList();
                // Link entries whose VENDOR_ID is missing from this list are ignored further down.
                vendorList = vendorRepository.GetByQuery(p => vendorIds.Contains(p.VENDOR_ID));
                List<SkuEditDTO> allinsertSkuList = new List<SkuEditDTO>();
                // Read once for the whole call; only the exact value "Y" turns on the barcode
                // uniqueness checks below.
                var setting = CacheMethod.GetSysSetting("SYS-10107",wmsWorkContext);

                var skuPackSyncProcess = wmsWorkContext.Resolve<MasterDataSyncProcessor<sku_pack>>();
                // Configured once before the loop, and queried per item by GetRemoveDatas to
                // choose which existing sku_pack rows are deleted.
                skuPackSyncProcess.Init("SkuPack", MasterDataSyncMethod.Cover.Code());
                // The returned value steers barcode handling. "Y" or "Z" queue this SKU's other
                // IS_SKU_BARCODE rows for deletion; any other value drops new barcodes that
                // already exist in the pool. Only a non-empty value other than "Z" runs the second
                // uniqueness check.
                var barcodeFieldName = skuPackSyncProcess.GetSetting("Barcode", MasterDataSyncMethod.AutoMapper.Code());
                // Each non-blank BARCODE_* value on a sku_barcode row becomes one barcode-list
                // row. GetSkuBarcodeList reads B_UDF properties instead.
                var skuBarcodePropertyInfos = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfosFromCache(typeof(sku_barcode)).Where(n => n.Name.StartsWith("BARCODE_"));
                // Every validation failure below adds an "N" result and moves to the next item
                // before any row for that item is queued.
                foreach (var skuItem in objList)
                {
                    // The SkuEditDTO created here, filled by MapData from the source object, is
                    // the instance that SetDefault and all later defaulting change.
                    var item = CommonMethod.MapData<object, SkuEditDTO>(skuItem, new SkuEditDTO());
                    skuService.SetDefault(item);
                    try
                    {
                        // An owner unknown to the cache fails the item, and no other check runs
                        // for it.
                        owner ownerModel = cacheOwner.GetOwner(item.OWNER_ID);
                        if (ownerModel == null)
                        {
                            result.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "N",
                                ERROR_MSG = $"{C.R("BaseInfoService_000075")}{item.OWNER_ID}{C.R("TradePartner_000002")}"
                            });
                            continue;
                        }
                        var centerskuclassmodel = default(sku_class);
                        var centerskuclassmodel2 = default(sku_class);
                        var skuClassLevel3 = default(sku_class);
                        // Only the first class id must exist. An unknown SKU_CLASS_ID2 just leaves
                        // the second level null, and SKU_CLASS_ID2 is ignored entirely when
                        // SKU_CLASS_ID is empty.
                        if (!string.IsNullOrEmpty(item.SKU_CLASS_ID))
                        {
                            centerskuclassmodel = centerskuclassModelListSDK.FirstOrDefault(n => n.SKU_CLASS_ID == item.SKU_CLASS_ID);
                            if (centerskuclassmodel == null)
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = $"{C.R("BaseInfoService_000076")}{item.SKU_CLASS_ID}{C.R("TradePartner_000002")}"
                                });
                                continue;
                            }

                            if (!string.IsNullOrEmpty(item.SKU_CLASS_ID2))
                            {
                                centerskuclassmodel2 = centerskuclassModelListSDK.FirstOrDefault(n => n.SKU_CLASS_ID == item.SKU_CLASS_ID2);
                                // The third level is the parent of the second-level class. If
                                // SKU_CLASS_ID2 is "B" and class "B" has parent "A",
                                // skuClassLevel3 becomes class "A". The null-conditional covers a
                                // second-level id that was not found.
                                if (centerskuclassmodel2?.SKU_CLASS_ID_PARENT != null && !string.IsNullOrEmpty(centerskuclassmodel2.SKU_CLASS_ID_PARENT))
                                {
                                    skuClassLevel3 = centerskuclassModelListSDK.FirstOrDefault(n => n.SKU_CLASS_ID == centerskuclassmodel2.SKU_CLASS_ID_PARENT);
                                }
                            }
                        }
                        // An empty pack code defaults to "STD", so the pack lookup that follows
                        // always has a code to match.
                        if (string.IsNullOrEmpty(item.PACK_ID))
                        {
                            item.PACK_ID = "STD";
                        }
                        if (!string.IsNullOrEmpty(item.PACK_ID))
                        {
                            var packModel = new pack();
                            // The match is on PACK_CODE against the preloaded packList; an unknown
                            // code fails the item.
                            packModel = packList.FirstOrDefault(n => n.PACK_CODE == item.PACK_ID);
                            if (packModel == null)
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = $"{C.R("BaseInfoService_000077")}{item.PACK_ID}{C.R("TradePartner_000002")}"
                                });
                                continue;
                            }
                            else
                            {
                                // From here on item.PACK_ID holds the pack row's PACK_ID rather
                                // than the code the caller sent, and that id flows into the sku
                                // mapping and the default sku_pack row.
                                item.PACK_ID = packModel.PACK_ID;
                            }
                        }
                        else
                        {
                            result.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "N",
                                ERROR_MSG = C.R("BaseInfoService_000078")
                            });
                            continue;
                        }

                        // A lot template id is optional; one that is given must exist in the
                        // preloaded template list.
                        if (!string.IsNullOrEmpty(item.LOT_TEMPLATE_ID))
                        {
                            var tmpLotTempModel = new lot_template();
                            if (centerlottemplateModelListSDK.FirstOrDefault(n => n.LOT_TEMPLATE_ID == item.LOT_TEMPLATE_ID) == null)
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = $"{C.R("BaseInfoService_000079")}{item.LOT_TEMPLATE_ID}{C.R("TradePartner_000002")}"
                                });
                                continue;
                            }
                        }
                        // Empty item fields are filled from the owner's defaults. A non-empty
                        // value from the caller is kept.
                        item.PUTAWAY_LOC_SC = string.IsNullOrEmpty(item.PUTAWAY_LOC_SC) ? ownerModel.PUTAWAY_LOCATION_SC : item.PUTAWAY_LOC_SC;
                        item.IN_LOC = string.IsNullOrEmpty(item.IN_LOC) ? ownerModel.IN_LOC : item.IN_LOC;
                        item.QC_IN_LOC = string.IsNullOrEmpty(item.QC_IN_LOC) ? ownerModel.QC_IN_LOC : item.QC_IN_LOC;
                        item.QC_OUT_LOC = string.IsNullOrEmpty(item.QC_OUT_LOC) ? ownerModel.QC_OUT_LOC : item.QC_OUT_LOC;
                        item.INVCOUNT_DIFFER_RULE_ID = string.IsNullOrEmpty(item.INVCOUNT_DIFFER_RULE_ID) ? ownerModel.INVCOUNT_DIFFER_RULE_ID : item.INVCOUNT_DIFFER_RULE_ID;
                        item.RETURN_LOC = string.IsNullOrEmpty(item.RETURN_LOC) ? ownerModel.RETURN_LOC : item.RETURN_LOC;
                        // A value that GetDecValue reads as 0 counts as unset. With item 0 and
                        // owner 30, FREE_STORAGE_DAYS becomes 30.
                        item.FREE_STORAGE_DAYS = CommonMethod.GetDecValue(item.FREE_STORAGE_DAYS) == 0 ? ownerModel.FREE_STORAGE_DAYS : item.FREE_STORAGE_DAYS;
                        item.OWNER_NAME = string.IsNullOrEmpty(item.OWNER_NAME) ? ownerModel.OWNER_NAME : item.OWNER_NAME;
                        //商品规则
                        SetSkuDefaultRule(item, ownerModel, null, null, centerskuclassmodel, centerskuclassmodel2, skuClassLevel3, CommonMethod.GetWhFieldSettingDetail("SKU_RULE", "SERIAL_RULE_ID"));
                        ////商品
                        var tmpSkuModel = skuList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID);
                        if (tmpSkuModel == null)
                        {
                            // A new SKU is mapped from the item, stamped with the warehouse id,
                            // auto-filled and queued for insert.
                            var skuModel = WmsAutoMapper.Mapper.Map<SkuEditDTO, sku>(item);
                            skuModel.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(skuModel);
                            insertSkuList.Add(skuModel);
                        }
                        else
                        {
                            // The stored DOMAIN_NAME is saved before mapping and auto-fill and
                            // restored afterwards, so an existing SKU keeps its domain whatever
                            // those calls set.
                            var dn = tmpSkuModel.DOMAIN_NAME;
                            new CommonMethod().MapDataByWhFieldSetting(item, tmpSkuModel, "sku", "SYNC");
                            tmpSkuModel.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(tmpSkuModel);
                            tmpSkuModel.DOMAIN_NAME = dn;
                        }
                        ////商品别名
                        var tmpSkuAlias = skuAliasList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID);
                        if (tmpSkuAlias == null)
                        {
                            var skuAliasModel = WmsAutoMapper.Mapper.Map<SkuEditDTO, sku_alias>(item);
                            // An alias row is queued only when DTOValueIsNull, ignoring SKU_ID,
                            // does not report the mapped row as empty.
                            if (!CommonMethod.DTOValueIsNull(skuAliasModel, new string[] { "SKU_ID" }))
                            {
                                skuAliasModel.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(skuAliasModel);
                                insertSkuAliasList.Add(skuAliasModel);
                            }
                        }
                        else
                        {
                            new CommonMethod().MapDataByWhFieldSetting(item, tmpSkuAlias, "sku_alias", "SYNC");
                            tmpSkuAlias.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(tmpSkuAlias);
                        }
                        ////商品条码
                        var tmpBarcode = skuBarcodeList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID);
                        // Collects the barcode-list rows this item will add. In the new-barcode
                        // path its first element is the SKU_ID row, whose fresh GUID the pool
                        // filters below exclude.
                        var barcodedataList = new List<sku_barcode_list>();
                        if (tmpBarcode == null)
                        {
                            var skuBarcodeModel = WmsAutoMapper.Mapper.Map<SkuEditDTO, sku_barcode>(item);
                            if (!CommonMethod.DTOValueIsNull(skuBarcodeModel, new string[] { "SKU_ID" }))
                            {
                                skuBarcodeModel.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(skuBarcodeModel);
                                insertSkuBarcodeList.Add(skuBarcodeModel);

                                // The SKU_ID itself is always the first barcode of a new barcode
                                // row. It carries no BARCODE_FROM, unlike the BARCODE_* rows
                                // tagged "Master".
                                barcodedataList.Add(new sku_barcode_list()
                                {
                                    GUID = Guid.NewGuid().ToString("N"),
                                    OWNER_ID = skuBarcodeModel.OWNER_ID,
                                    SKU_ID = skuBarcodeModel.SKU_ID,
                                    SKU_NAME = item.SKU_NAME,
                                    SKU_NAME2 = item.SKU_NAME2,
                                    IS_SKU_BARCODE = "Y",
                                    BARCODE = skuBarcodeModel.SKU_ID
                                });
                                foreach (var proper in skuBarcodePropertyInfos)
                                {
                                    // Convert.ToString on a null property value returns an empty
                                    // string, so the Trim here cannot throw on null.
                                    var tempValue = Convert.ToString(proper.GetValue(skuBarcodeModel, null));
                                    if (!string.IsNullOrEmpty(tempValue.Trim()))
                                    {
                                        // De-duplication uses the trimmed value. With SKU_ID "A1"
                                        // and BARCODE_1 " A1 ", no second row is added.
                                        var tmpBarcodeList = barcodedataList.FirstOrDefault(t => t.BARCODE == tempValue.Trim());
                                        if (tmpBarcodeList == null)
                                        {
                                            barcodedataList.Add(new sku_barcode_list()
                                            {
                                                GUID = Guid.NewGuid().ToString("N"),
                                                OWNER_ID = skuBarcodeModel.OWNER_ID,
                                                SKU_ID = skuBarcodeModel.SKU_ID,
                                                SKU_NAME = item.SKU_NAME,
                                                SKU_NAME2 = item.SKU_NAME2,
                                                IS_SKU_BARCODE = "Y",
                                                BARCODE = tempValue.Trim(),
                                                BARCODE_FROM = "Master"
                                            });
                                        }
                                    }
                                }
                                if (barcodedataList.Count > 0)
                                {
                                    // Both checks only add what CheckBarcodeUnique returns to the
                                    // result. The item is not stopped, so it can still be written
                                    // and also receive a "Y" entry.
                                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                                    {
                                        //若变更条码过程中有条码已存在, 且该条码的商品已转为非SKU条码的,同步拦截
                                        var codeList = barcodedataList.Select(n => n.BARCODE).ToList();
                                        // Looks for pool rows that use one of this item's barcodes
                                        // and are flagged IS_SKU_BARCODE "Y".
                                        var existIsSkuBarcodeListList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && codeList.Contains(m.BARCODE) && m.IS_SKU_BARCODE == "Y").ToList();
                                        var checkResult = CheckBarcodeUnique(WhConfigDto, barcodedataList, skuBarcodeModel, existIsSkuBarcodeListList);
                                        if (checkResult != null && checkResult.Any())
                                        {
                                            result.AddRange(checkResult);
                                        }
                                        //只同步 SKU为主、条码为支时，若变更条码过程中有条码已存在，且该条码的商品未同步，同步拦截
                                        if (barcodeFieldName != null && !string.IsNullOrEmpty(barcodeFieldName) && barcodeFieldName != "Z")
                                        {
                                            var codeUpdateList = barcodedataList.Select(n => n.BARCODE).ToList();
                                            var emptyIsSkuBarcodeListList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && codeUpdateList.Contains(m.BARCODE) && (m.IS_SKU_BARCODE == "" || m.IS_SKU_BARCODE == null)).ToList();
                                            var checkResultEmpty = CheckBarcodeUnique(WhConfigDto, barcodedataList, skuBarcodeModel, emptyIsSkuBarcodeListList);
                                            if (checkResultEmpty != null && checkResultEmpty.Any())
                                            {
                                                result.AddRange(checkResultEmpty);
                                            }
                                        }
                                    }
                                    // The "Y" and "Z" branches build the same filter. They gather
                                    // this owner's and SKU's existing IS_SKU_BARCODE "Y" rows so
                                    // that their GUIDs can be deleted before the new rows are
                                    // inserted.
                                    if (barcodeFieldName != null && !string.IsNullOrEmpty(barcodeFieldName) && (barcodeFieldName == "Y" || barcodeFieldName=="Z")) //Y-覆盖主数据原有条码 Z-只同步SKU条码
                                    {
                                        List<sku_barcode_list> originIsSkuBarcodeListList = null;
                                        if (barcodeFieldName == "Y")
                                        {
                                            originIsSkuBarcodeListList = skuBarcodeListList.Where(n => n.GUID != barcodedataList[0].GUID && n.OWNER_ID == barcodedataList[0].OWNER_ID && n.SKU_ID == barcodedataList[0].SKU_ID && n.IS_SKU_BARCODE == "Y").ToList();

                                        }
                                        else if (barcodeFieldName == "Z")
                                        {
                                            originIsSkuBarcodeListList = skuBarcodeListList.Where(n => n.GUID != barcodedataList[0].GUID && n.OWNER_ID == barcodedataList[0].OWNER_ID && n.SKU_ID == barcodedataList[0].SKU_ID && n.IS_SKU_BARCODE == "Y").ToList();
                                        }
                                        if (originIsSkuBarcodeListList != null && originIsSkuBarcodeListList.Count > 0)
                                        {
                                            // Only GUIDs are queued; the rows are deleted later by
                                            // GUID through the repository.
                                            var barcodeList = originIsSkuBarcodeListList.Select(n => n.GUID).Distinct().ToList();
                                            foreach (var barcodeItem in barcodeList)
                                            {
                                                deleteSkuBarcodeList.AddRange(barcodeList);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //移除已存在的条码(已存在列表中非当前商品的条码)
                                        for (var i = barcodedataList.Count - 1; i > -1; i--)
                                        {
                                            if (skuBarcodeListList.FirstOrDefault(n => n.BARCODE == barcodedataList[i].BARCODE) != null)
                                            {
                                                barcodedataList.Remove(barcodedataList[i]);
                                            }
                                        }
                                    }
                                    // Only the rows that survived the checks are auto-filled and
                                    // queued for insert.
                                    if (barcodedataList.Count > 0)
                                    {
                                        foreach (var elementBarcode in barcodedataList)
                                        {
                                            AutoFillModelData(elementBarcode);
                                        }
                                        insertSkuBarcodeListLIst.AddRange(barcodedataList);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The existing sku_barcode row is updated in place. Its BARCODE_*
                            // values are then expanded as in the new-row path, but without a
                            // leading SKU_ID row and without BARCODE_FROM.
                            new CommonMethod().MapDataByWhFieldSetting(item, tmpBarcode, "sku_barcode", "SYNC");
                            tmpBarcode.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(tmpBarcode);

                            foreach (var proper in skuBarcodePropertyInfos)
                            {
                                var tempValue = Convert.ToString(proper.GetValue(tmpBarcode, null));
                                if (!string.IsNullOrEmpty(tempValue.Trim()))
                                {
                                    var tmpBarcodeList = barcodedataList.FirstOrDefault(n => n.BARCODE == tempValue.Trim());
                                    if (tmpBarcodeList == null)
                                    {
                                        barcodedataList.Add(new sku_barcode_list()
                                        {
                                            GUID = Guid.NewGuid().ToString("N"),
                                            OWNER_ID = tmpBarcode.OWNER_ID,
                                            SKU_ID = tmpBarcode.SKU_ID,
                                            SKU_NAME = item.SKU_NAME,
                                            SKU_NAME2 = item.SKU_NAME2,
                                            IS_SKU_BARCODE = "Y",
                                            BARCODE = tempValue.Trim()
                                        });
                                    }
                                }
                            }
                            if (barcodedataList.Count > 0)
                            {
                                // Same two checks as in the new-barcode path, run against the
                                // existing sku_barcode row.
                                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                                {
                                    //若变更条码过程中有条码已存在, 且该条码的商品已转为非SKU条码的,同步拦截
                                    var codeList = barcodedataList.Select(n => n.BARCODE).ToList();
                                    var existIsSkuBarcodeListList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && codeList.Contains(m.BARCODE) && m.IS_SKU_BARCODE == "Y").ToList();
                                    var checkResult = CheckBarcodeUnique(WhConfigDto, barcodedataList, tmpBarcode, existIsSkuBarcodeListList);
                                    if (checkResult != null && checkResult.Any())
                                    {
                                        result.AddRange(checkResult);
                                    }
                                    //只同步 SKU为主、条码为支时，若变更条码过程中有条码已存在，且该条码的商品未同步，同步拦截
                                    if (barcodeFieldName != null && !string.IsNullOrEmpty(barcodeFieldName) && barcodeFieldName != "Z")
                                    {
                                        var codeUpdateList = barcodedataList.Select(n => n.BARCODE).ToList();
                                        var emptyIsSkuBarcodeListList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && codeUpdateList.Contains(m.BARCODE) && (m.IS_SKU_BARCODE == "" || m.IS_SKU_BARCODE == null)).ToList();
                                        var checkResultEmpty = CheckBarcodeUnique(WhConfigDto, barcodedataList, tmpBarcode, emptyIsSkuBarcodeListList);
                                        if (checkResultEmpty != null && checkResultEmpty.Any())
                                        {
                                            result.AddRange(checkResultEmpty);
                                        }
                                    }
                                }
                                // Same "Y"/"Z" handling as in the new-barcode path: this SKU's
                                // existing IS_SKU_BARCODE "Y" rows are queued for deletion by
                                // GUID.
                                if (barcodeFieldName != null && !string.IsNullOrEmpty(barcodeFieldName) && (barcodeFieldName == "Y" || barcodeFieldName=="Z")) //Y-覆盖主数据原有条码 Z-只同步SKU条码
                                {
                                    List<sku_barcode_list> originIsSkuBarcodeList = null;
                                    if (barcodeFieldName == "Y")
                                    {
                                        originIsSkuBarcodeList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && m.OWNER_ID == barcodedataList[0].OWNER_ID && m.SKU_ID == barcodedataList[0].SKU_ID && m.IS_SKU_BARCODE == "Y").ToList();
                                        
                                    }
                                    else if (barcodeFieldName == "Z")
                                    {
                                        originIsSkuBarcodeList = skuBarcodeListList.Where(m => m.GUID != barcodedataList[0].GUID && m.OWNER_ID == barcodedataList[0].OWNER_ID && m.SKU_ID == barcodedataList[0].SKU_ID && m.IS_SKU_BARCODE == "Y").ToList();
                                    }
                                    if (originIsSkuBarcodeList != null && originIsSkuBarcodeList.Count > 0)
                                    {
                                        var barcodeList = originIsSkuBarcodeList.Select(n => n.GUID).Distinct().ToList();
                                        foreach (var barcodeItem in barcodeList)
                                        {
                                            deleteSkuBarcodeList.AddRange(barcodeList);
                                        }
                                    }
                                }
                                else
                                {
                                    //移除已存在的条码(已存在列表中非当前商品的条码)
                                    for (var i = barcodedataList.Count - 1; i > -1; i--)
                                    {
                                        if (skuBarcodeListList.FirstOrDefault(n => n.BARCODE == barcodedataList[i].BARCODE) != null)
                                        {
                                            barcodedataList.Remove(barcodedataList[i]);
                                        }
                                    }
                                }
                                //移除商品ID形成的SKU条码中，已存在且非当前商品的条码
                                if (barcodedataList.FirstOrDefault(n => n.BARCODE == tmpBarcode.SKU_ID) == null
                                    && skuBarcodeListList.FirstOrDefault(n => n.BARCODE == tmpBarcode.SKU_ID) == null)
                                {
                                    barcodedataList.Add(new sku_barcode_list()
                                    {
                                        GUID = Guid.NewGuid().ToString("N"),
                                        OWNER_ID = tmpBarcode.OWNER_ID,
                                        SKU_ID = tmpBarcode.SKU_ID,
                                        SKU_NAME = item.SKU_NAME,
                                        SKU_NAME2 = item.SKU_NAME2,
                                        IS_SKU_BARCODE = "Y",
                                        BARCODE = tmpBarcode.SKU_ID
                                    });
                                }
                                if (barcodedataList.Count > 0)
                                {
                                    foreach (var elementBarcode in barcodedataList)
                                    {
                                        AutoFillModelData(elementBarcode);
                                    }
                                    insertSkuBarcodeListLIst.AddRange(barcodedataList);
                                }
                            }
                        }
                        // Stamps this item's DOMAIN_NAME on every row currently in the queue.
                        insertSkuBarcodeListLIst.ForEach(n => n.DOMAIN_NAME = item.DOMAIN_NAME);
                        // Adds the queued rows to the pool, so that items later in this call see
                        // these barcodes in their duplicate checks and removal passes.
                        skuBarcodeListList.AddRange(insertSkuBarcodeListLIst);
                        ////商品规则
                        var tmpSkuRule = skuRuleList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID);
                        if (tmpSkuRule == null)
                        {
                            var skuRuleModel = WmsAutoMapper.Mapper.Map<SkuEditDTO, sku_rule>(item);
                            // New rule rows always start with vendor tracking on.
                            skuRuleModel.IS_TRACK_VENDOR = "Y";
                            skuRuleModel.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(skuRuleModel);
                            insertSkuRuleList.Add(skuRuleModel);
                        }
                        else
                        {
                            // For an existing rule the stored rule values, or the owner defaults
                            // where those are empty, replace what the caller sent. With caller
                            // IN_LOC "X", stored rule IN_LOC "" and owner IN_LOC "O", item.IN_LOC
                            // becomes "O" before it is mapped onto the rule.
                            item.IN_LOC = string.IsNullOrEmpty(tmpSkuRule.IN_LOC) ? ownerModel.IN_LOC : tmpSkuRule.IN_LOC;
                            item.QC_IN_LOC = string.IsNullOrEmpty(tmpSkuRule.QC_IN_LOC) ? ownerModel.QC_IN_LOC : tmpSkuRule.QC_IN_LOC;
                            item.QC_OUT_LOC = string.IsNullOrEmpty(tmpSkuRule.QC_OUT_LOC) ? ownerModel.QC_OUT_LOC : tmpSkuRule.QC_OUT_LOC;
                            item.INVCOUNT_DIFFER_RULE_ID = string.IsNullOrEmpty(tmpSkuRule.INVCOUNT_DIFFER_RULE_ID) ? ownerModel.INVCOUNT_DIFFER_RULE_ID : tmpSkuRule.INVCOUNT_DIFFER_RULE_ID;
                            item.RETURN_LOC = string.IsNullOrEmpty(tmpSkuRule.RETURN_LOC) ? ownerModel.RETURN_LOC : tmpSkuRule.RETURN_LOC;
                            item.FREE_STORAGE_DAYS = CommonMethod.GetDecValue(tmpSkuRule.FREE_STORAGE_DAYS) == 0 ? ownerModel.FREE_STORAGE_DAYS : tmpSkuRule.FREE_STORAGE_DAYS;
                            //商品规则
                            SetSkuDefaultRule(item, ownerModel,tmpSkuModel, tmpSkuRule, centerskuclassmodel, centerskuclassmodel2, skuClassLevel3, CommonMethod.GetWhFieldSettingDetail("SKU_RULE", "SERIAL_RULE_ID"));
                            new CommonMethod().MapDataByWhFieldSetting(item, tmpSkuRule, "sku_rule", "SYNC");
                            tmpSkuRule.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(tmpSkuRule);
                        }
                        ////商品UDF
                        var tmpSkuUdf = skuUdfList.FirstOrDefault(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID);
                        if (tmpSkuUdf == null)
                        {
                            var skuUdfModel = WmsAutoMapper.Mapper.Map<SkuEditDTO, sku_udf>(item);
                            // As with alias, a UDF row is queued only when the mapped row is not
                            // reported empty, ignoring SKU_ID.
                            if (!CommonMethod.DTOValueIsNull(skuUdfModel, new string[] { "SKU_ID" }))
                            {
                                skuUdfModel.WH_ID = WhConfigDto.WH_GID;
                                AutoFillModelData(skuUdfModel);
                                insertSkuUdfList.Add(skuUdfModel);
                            }

                        }
                        else
                        {
                            new CommonMethod().MapDataByWhFieldSetting(item, tmpSkuUdf, "sku_udf", "SYNC");
                            tmpSkuUdf.WH_ID = WhConfigDto.WH_GID;
                            AutoFillModelData(tmpSkuUdf);
                        }
                        // The stored pack rows of this SKU; GetRemoveDatas decides which of them
                        // are deleted.
                        var itemPackList = skuPackList.Where(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID).ToList();
                        var currDeleteSkuPacks = skuPackSyncProcess.GetRemoveDatas(itemPackList.AsQueryable());
                        if (currDeleteSkuPacks.Count > 0)
                        {
                            // When every row is removed the list is cleared directly; otherwise
                            // rows are dropped by matching OWNER_ID, SKU_ID and PACK_ID.
                            if (currDeleteSkuPacks.Count == itemPackList.Count)
                            {
                                itemPackList.Clear();
                            }
                            else
                            {
                                itemPackList.RemoveAll(n => currDeleteSkuPacks.Exists(m => m.OWNER_ID == n.OWNER_ID && m.SKU_ID == n.SKU_ID && m.PACK_ID == n.PACK_ID));
                            }
                        }
                        // PACK_IDs of the stored rows that remain, used to skip incoming packs
                        // this SKU already has.
                        var packIds = itemPackList.Select(n => n.PACK_ID).ToHashSet();
                        // Removal happens through the DataContext at write time, in the same
                        // commit as the inserts.
                        deleteSkuPackList.AddRange(currDeleteSkuPacks);//允许rollback
                        ////商品包装

                        if (item.SkuPackList != null && item.SkuPackList.Count > 0)
                        {
                            // Incoming entries that match a row just marked for removal are
                            // skipped, so a pack is not removed and re-added in one pass.
                            foreach (var skuPackitem in item.SkuPackList.Where(n=> !currDeleteSkuPacks.Exists(m=> m.OWNER_ID == n.OWNER_ID && m.SKU_ID == n.SKU_ID && m.PACK_ID == n.PACK_ID)))
                            {
                                var tmpPackId = skuPackitem.PACK_ID;
                                // The test uses the caller's value before it is resolved from pack
                                // code to PACK_ID.
                                if (!packIds.Contains(skuPackitem.PACK_ID))
                                {
                                    if (!string.IsNullOrEmpty(skuPackitem.PACK_ID))
                                    {
                                        var packModel = new pack();
                                        packModel = packList.FirstOrDefault(n => n.PACK_CODE == skuPackitem.PACK_ID);
                                        if (packModel == null)
                                        {
                                            // An unknown code and an empty code both fall back to
                                            // the literal "STD".
                                            skuPackitem.PACK_ID = "STD";
                                        }
                                        else
                                        {
                                            skuPackitem.PACK_ID = packModel.PACK_ID;
                                        }
                                    }
                                    else
                                    {
                                        skuPackitem.PACK_ID = "STD";
                                    }
                                    // An entry is skipped if any queued sku_pack already has this
                                    // PACK_ID.
                                    if (!insertSkuPackList.Exists(n => n.PACK_ID == skuPackitem.PACK_ID))
                                    {
                                        var skuPackModel = WmsAutoMapper.Mapper.Map<SkuPackEditDTO, sku_pack>(skuPackitem);
                                        skuPackModel.WH_ID = WhConfigDto.WH_GID;
                                        skuPackModel.OWNER_ID = item.OWNER_ID;
                                        skuPackModel.SKU_ID = item.SKU_ID;
                                        skuPackModel.MASTER_DATA_FROM = MasterDataFrom.SKU.Code();
                                        AutoFillModelData(skuPackModel);
                                        insertSkuPackList.Add(skuPackModel);
                                    }
                                }
                            }
                        }
                        else if (itemPackList.Count == 0)
                        {
                            var skuPackModel = new sku_pack()
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                OWNER_ID = item.OWNER_ID,
                                SKU_ID = item.SKU_ID,
                                PACK_ID = item.PACK_ID,
                                IS_IN_DEFAULT = "Y",
                                IS_OT_DEFAULT = "Y",
                                MASTER_DATA_FROM = MasterDataFrom.SKU.Code()
                            };
                            AutoFillModelData(skuPackModel);
                            insertSkuPackList.Add(skuPackModel);
                        }
                        //商品-供应商
                        var itemSkuRelatedVendorY = skuVendorList.Where(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID && n.IS_GLOBAL == "Y").ToList();
                        var itemSkuRelatedVendor = skuVendorList.Where(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID).ToList();
                        if (item.SkuRelatedVendorList != null && item.SkuRelatedVendorList.Count > 0)
                        {
                            if (itemSkuRelatedVendorY != null && itemSkuRelatedVendorY.Count > 0)
                            {
                                foreach (var skuVendorY in itemSkuRelatedVendorY)
                                {
                                    if (!item.SkuRelatedVendorList.Exists(n => n.OWNER_ID == skuVendorY.OWNER_ID && n.SKU_ID == skuVendorY.SKU_ID && n.VENDOR_ID == skuVendorY.VENDOR_ID))
                                    {
                                        deleteSkuVendorList.Add(skuVendorY);
                                    }
                                }
                            }
                            foreach (var skuVendor in item.SkuRelatedVendorList)
                            {
                                // A link is processed only when its vendor id is non-empty and was
                                // found in the preloaded vendor list; other entries are silently
                                // ignored.
                                if (!string.IsNullOrEmpty(skuVendor.VENDOR_ID) && vendorList.FirstOrDefault(m => m.VENDOR_ID == skuVendor.VENDOR_ID) != null)
                                {
                                    // Matching uses the OWNER_ID and SKU_ID carried on the link
                                    // entry itself, not the item's.
                                    var tmpVendor = skuVendorList.FirstOrDefault(n => n.OWNER_ID == skuVendor.OWNER_ID && n.SKU_ID == skuVendor.SKU_ID && n.VENDOR_ID == skuVendor.VENDOR_ID);
                                    if (tmpVendor != null)
                                    {
                                        //存在更新
                                        if (tmpVendor.IS_GLOBAL == "Y")
                                        {
                                            new CommonMethod().MapDataByWhFieldSetting(skuVendor, tmpVendor, "SKU_RELATED_VENDOR", "SYNC");
                                            tmpVendor.WH_ID = WhConfigDto.WH_GID;
                                            AutoFillModelData(tmpVendor);
                                        }
                                    }
                                    else
                                    {
                                        // A link already queued in this call, matched on owner,
                                        // SKU and vendor, is not queued twice.
                                        if (!insertSkuVendorList.Exists(n => n.OWNER_ID == skuVendor.OWNER_ID && n.SKU_ID == skuVendor.SKU_ID && n.VENDOR_ID == skuVendor.VENDOR_ID))
                                        {
                                            var skuVendorModel = WmsAutoMapper.Mapper.Map<SkuRelatedVendorEditDTO, sku_related_vendor>(skuVendor);
                                            skuVendorModel.WH_ID = WhConfigDto.WH_GID;
                                            AutoFillModelData(skuVendorModel);
                                            insertSkuVendorList.Add(skuVendorModel);

                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without an incoming list every stored link of this SKU is queued for
                            // deletion, global or not.
                            deleteSkuVendorList.AddRange(skuVendorList.Where(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID));
                        }
                        //商品
                        item.WH_ID = WhConfigDto.WH_GID;
                        // The item is logged in its final defaulted state, under the key
                        // owner-SKU, for example "O1-S1".
                        messageTool.SavePostEventLog(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(item), $"{item.OWNER_ID}-{item.SKU_ID}");

                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = WhConfigDto.WH_GID,
                            DATA_ID = item.SKU_ID,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }
                    // In per-item mode deletes run first, then inserts, followed by one commit per
                    // item. Each list is cleared after it is handed off, so the next item's flush
                    // does not write it again.
                    if (!isBatch)
                    {
                        try
                        {
                            if (deleteSkuBarcodeList.Count > 0)
                            {
                                // This delete goes through the repository by GUID rather than
                                // through the DataContext.
                                skubarcodelistRepository.Delete(p => deleteSkuBarcodeList.Contains(p.GUID));
                                deleteSkuBarcodeList.Clear();
                            }
                            if (deleteSkuPackList.Count > 0)
                            {
                                uow.DataContext.sku_pack.RemoveRange(deleteSkuPackList);
                                deleteSkuPackList.Clear();
                            }
                            if (deleteSkuVendorList.Count > 0)
                            {
                                uow.DataContext.sku_related_vendor.RemoveRange(deleteSkuVendorList);
                                deleteSkuVendorList.Clear();
                            }
                            if (insertSkuList.Count > 0)
                            {
                                uow.DataContext.skus.AddRange(insertSkuList);
                                insertSkuList.Clear();
                            }
                            if (insertSkuAliasList.Count > 0)
                            {
                                uow.DataContext.sku_alias.AddRange(insertSkuAliasList);
                                insertSkuAliasList.Clear();
                            }
                            if (insertSkuBarcodeList.Count > 0)
                            {
                                uow.DataContext.sku_barcode.AddRange(insertSkuBarcodeList);
                                insertSkuBarcodeList.Clear();
                            }
                            if (insertSkuBarcodeListLIst.Count > 0)
                            {
                                uow.DataContext.sku_barcode_list.AddRange(insertSkuBarcodeListLIst);
                                insertSkuBarcodeListLIst.Clear();
                            }
                            if (insertSkuRuleList.Count > 0)
                            {
                                uow.DataContext.sku_rule.AddRange(insertSkuRuleList);
                                insertSkuRuleList.Clear();
                            }
                            if (insertSkuUdfList.Count > 0)
                            {
                                uow.DataContext.sku_udf.AddRange(insertSkuUdfList);
                                insertSkuUdfList.Clear();
                            }
                            if (insertSkuPackList.Count > 0)
                            {
                                uow.DataContext.sku_pack.AddRange(insertSkuPackList);
                                insertSkuPackList.Clear();
                            }
                            if (insertSkuVendorList.Count > 0)
                            {
                                uow.DataContext.sku_related_vendor.AddRange(insertSkuVendorList);
                                insertSkuVendorList.Clear();
                            }

                            // The item is reported "Y" only after this commit succeeds; a failure
                            // here reports it "N" with the exception message.
                            uow.Commit(true);

                            result.Add(
                            new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });

                        }
                        catch (Exception ex)
                        {
                            result.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });

                            continue;
                        }
                    }
                    else
                    {
                        // In batch mode the item is only recorded here; its rows stay queued until
                        // the single write after the loop.
                        allinsertSkuList.Add(item);
                    }
                }

                // Nothing is written when no item reached the queue stage. Otherwise one commit
                // covers every queued change, so all collected items get "Y", or all get "N" with
                // the same message.
                if (isBatch && allinsertSkuList.Count > 0)
                {
                    try
                    {
                        if (deleteSkuBarcodeList.Count > 0)
                        {
                            skubarcodelistRepository.Delete(p => deleteSkuBarcodeList.Contains(p.GUID));

                        }
                        
                        if (deleteSkuPackList.Count > 0)
                        {
                            uow.DataContext.sku_pack.RemoveRange(deleteSkuPackList);
                        }
                        if (deleteSkuVendorList.Count > 0)
                        {
                            uow.DataContext.sku_related_vendor.RemoveRange(deleteSkuVendorList);
                        }
                        if (insertSkuList.Count > 0)
                        {
                            uow.DataContext.skus.AddRange(insertSkuList);
                        }
                        if (insertSkuAliasList.Count > 0)
                        {
                            uow.DataContext.sku_alias.AddRange(insertSkuAliasList);
                        }
                        if (insertSkuBarcodeList.Count > 0)
                        {
                            uow.DataContext.sku_barcode.AddRange(insertSkuBarcodeList);
                        }
                        if (insertSkuBarcodeListLIst.Count > 0)
                        {
                            uow.DataContext.sku_barcode_list.AddRange(insertSkuBarcodeListLIst);
                        }
                        if (insertSkuRuleList.Count > 0)
                        {
                            uow.DataContext.sku_rule.AddRange(insertSkuRuleList);
                        }
                        if (insertSkuUdfList.Count > 0)
                        {
                            uow.DataContext.sku_udf.AddRange(insertSkuUdfList);
                        }
                        if (insertSkuPackList.Count > 0)
                        {
                            uow.DataContext.sku_pack.AddRange(insertSkuPackList);
                        }
                        if (insertSkuVendorList.Count > 0)
                        {
                            uow.DataContext.sku_related_vendor.AddRange(insertSkuVendorList);
                        }

                        uow.Commit(true);

                        foreach (var item in allinsertSkuList)
                        {
                            result.Add(
                            new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        foreach (var item in allinsertSkuList)
                        {
                            result.Add(
                            new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = item.SKU_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }

                // Runs on a separate task work context. It covers every SKU id in the request,
                // grouped by owner, including items that failed above.
                new TaskContextWithWh(wmsWorkContext).RunAsync((taskWorkContext) =>
                {
                    //初始化商品次数统计总记录
                    var skuStatitic = taskWorkContext.Resolve<CrudRepository<sku_stat>>();
                    // Every row inserted in this call gets the same statistics date, read once
                    // from the task context.
                    var statDate = SystemDate.GetSystemDateNow(taskWorkContext);
                    foreach (var kv in ownerIds)
                    {
                        var ownerId = kv.Key;
                        var skuIds = kv.Select(n => n.SKU_ID).ToList();
                        var existSkuIdList = skuStatitic.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID))
                            .Select(n => n.SKU_ID).ToList();
                        // Except yields distinct values. With skuIds [S1, S2, S2] and existing
                        // [S1], only S2 remains, so a SKU repeated in the request gets a single
                        // row.
                        var remainSkuIdList = skuIds.Except(existSkuIdList);
                        if (remainSkuIdList.Any())
                        {
                            // WH_ID comes from the task context, not from WhConfigDto.
                            skuStatitic.BatchInsert(remainSkuIdList.Select(n => new sku_stat()
                            {
                                WH_ID = taskWorkContext.WHID,
                                STAT_DATE = statDate,
                                OWNER_ID = ownerId,
                                SKU_ID = n
                            }).AsEnumerable());
                            // Commits once per owner, and only when that owner had missing rows.
                            taskWorkContext.Commit(true);
                        }
                    }
                });
            }
            // Holds one entry per failed check plus the "Y"/"N" write outcomes, in processing
            // order.
            return result;
        }

        /// <summary>
        /// 构建物料条码清单: per sku_barcode row, its SKU_ID and every non-empty B_UDF barcode become one
        /// sku_barcode_list row (each barcode once per SKU), as the item barcode list is built on save
        /// </summary>
        private List<sku_barcode_list> GetSkuBarcodeList(List<sku_barcode> skuBarcodes, IWmsWorkContext unity)
        {
            var result = new List<sku_barcode_list>();
            // Matches any public property whose name contains "B_UDF", not only those that start
            // with it.
            var udfItems = typeof(sku_barcode).GetProperties().Where(w => w.Name.Contains("B_UDF")).ToList();
            foreach (var skuBarcode in skuBarcodes)
            {
                // The SKU_ID is always the first candidate, so each non-empty SKU_ID yields at
                // least one row.
                var barcodes = new List<string> { skuBarcode.SKU_ID };
                // Null property values become empty strings and are then filtered out.
                barcodes.AddRange(udfItems.Select(u => Convert.ToString(u.GetValue(skuBarcode))));
                // Values are not trimmed before de-duplication. With SKU_ID "A", B_UDF1 "A" and
                // B_UDF2 "", only one row with barcode "A" is produced.
                foreach (var barcode in barcodes.Where(b => !string.IsNullOrEmpty(b)).Distinct())
                {
                    // Each row gets a fresh GUID and no SKU names, and every row is flagged
                    // IS_SKU_BARCODE "Y".
                    result.Add(new sku_barcode_list()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        OWNER_ID = skuBarcode.OWNER_ID,
                        SKU_ID = skuBarcode.SKU_ID,
                        IS_SKU_BARCODE = "Y",
                        BARCODE = barcode,
                    });
                }
            }
            return result;
        }
    }
}
