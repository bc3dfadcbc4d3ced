/*
 * Saves a batch of inbound receipt lines against one receipt header. The short overload resolves a
 * unit of work, reads incoming objects as ReceiptDetailEditDTO, hands them to the full overload
 * and commits. The full overload preloads existing lines with their lot and UDF rows, plus
 * locations, LPNs, SKU and pack caches and owner settings. It then walks each line: it fills
 * header defaults, validates owner, SKU, location, pack and UOM, and scales the expected quantity
 * to base units. Each line is then either built as a new line with lot, UDF and possibly LPN rows,
 * or, if it is an existing New line, updated in place. A failure on one line is recorded with its
 * message and the batch goes on; new rows are queued after the loop and the header is updated
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.NewImportHelpers;
using SCM.WMS7.Service.Common.NewSettingComplexHelpers;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.CommonExtentions;
using Quantum.FrameWorkCore.WebUI;
using MySqlConnector;
using Quantum.Message;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit.Lpn;
using System.Runtime.InteropServices.ComTypes;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.DynamicSearch;
using Quantum.Framework.RoleManage;
using Quantum.Service.Common;
using Quantum.DataAccess;
using static System.Collections.Specialized.BitVector32;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.CommonExtension;
using SCM.WMS7.Service.Common.Cache.Structs;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Models.Edit;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Inbound;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Specialized;
using SCM.WMS7.Model.Models.Context;
using SCM.WMS7.Service.Common.EFEx;
using System.Runtime.CompilerServices;
using Quantum.Framework;
using Microsoft.Extensions.Hosting;
using Quantum.Applications;
using System.ServiceModel.Channels;
using SCM.WMS7.Service.Common.ProcessorPlanQty;
using Dapper;


namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Saves receipt lines in the current warehouse's unit of work and commits; the returned
        /// rows are the lines that failed, each with its message.
        /// </summary>
        public List<object> SaveReceiptDetail(string operation, List<object> objectList)
        {
            // The unit of work resolved here is the one the full overload adds new rows to, and
            // the Commit below persists them together with the header update.
            var unity = Tools.UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Lines sent as JSON (a web call) come as plain objects: each is read as the receipt line the save works on.
            objectList = objectList.Select(o => o as ReceiptDetailEditDTO ?? (object)Newtonsoft.Json.Linq.JToken.FromObject(o).ToObject<ReceiptDetailEditDTO>()).ToList();
            // No header or import setting is passed, so the receipt id is taken from the first
            // line and the header is loaded by id; an empty list fails at that first read.
            var result = SaveReceiptDetail(operation, objectList, null, unity, unitOfWork, null);
            // Commit runs whether or not some lines failed; the caller learns of failures only
            // from the returned list.
            unitOfWork.Commit();
            return result;
        }
        /// <summary>
        /// Full save. receiptmodel may be null and is then loaded by id. importsetting, when given,
        /// filters updates through CheckUpdateData. allowExpectedQtyZero lets a zero or negative
        /// entered quantity pass. createByPalletized adds LPN reuse checks. IsOrderInsert skips the
        /// lookup of existing lines, so every line becomes an insert. isSetDefaultVal runs owner
        /// default rules on new lines. isAllowSearchByExtnalLineId enables matching by
        /// EXTERNAL_LINE_ID. isUpdateOrderInfo adjusts header totals on insert. unitOfWorkWrap,
        /// when given, receives the inserts instead of the context.
        /// </summary>
        public List<object> SaveReceiptDetail(string operation, List<object> objectList, Model.Models.receipt receiptmodel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, import_setting importsetting, bool allowExpectedQtyZero = false, bool createByPalletized = false, bool IsOrderInsert = false, bool isSetDefaultVal = true, bool isAllowSearchByExtnalLineId = true, bool isUpdateOrderInfo = true, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            // With no header passed, the id comes from the first line, which must then be a
            // ReceiptDetailEditDTO; this runs before the per-line try, so a bad first entry fails
            // the whole call.
            var receiptid = receiptmodel == null ? (objectList[0] as ReceiptDetailEditDTO).RECEIPT_ID : receiptmodel.RECEIPT_ID;
            decimal maxlineid = 0;
            var crud = unity.Resolve<CrudRepositoryBase>();
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var receiptUdfRepository = unity.Resolve<CrudRepository<receipt_udf>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var vendorRepository = unity.Resolve<CrudRepository<vendor>>();
            var carrierRepository = unity.Resolve<CrudRepository<carrier>>();
            var lpnRepository = unity.Resolve<CrudRepository<lpn>>();
            var packdRepository = unity.Resolve<CrudRepository<pack_detail>>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetailLotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptDetailLpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptDetailUdfRepository = unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var receiptProcessListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var vinvLinepositionLpn = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            var cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            // Memoises locations already matched by LOC code, so each code is searched in locList
            // at most once per call.
            var locs = new Dictionary<string, location>();
            // LPN ids already handled in this batch, so two new lines on the same LPN create at
            // most one lpn row.
            var lpnids = new List<string>();
            var detailList = new List<receipt_detail>();
            var locklist = new List<receipt_detail_lot>();
            var udflist = new List<receipt_detail_udf>();
            var resultlist = new List<object>();

            // ReceiptDetails is given the list itself, so lines added to detailList later in the
            // loop show through that property.
            this.ReceiptDetails = detailList; //顺序抽离函数不可乱动
            var commonMethod = new CommonMethod();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var cacheSetting = unity.Resolve<CacheSysSetting>();
            var skuPackService = unity.Resolve<ISkuPackService>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var receiptAppService = unity.Resolve<ReceiptAppService>();

            var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            if (receiptmodel == null)
            {
                receiptmodel = receiptRepository.GetByID(receiptid);
            }
            // When not inserting a whole order and the header already has lines, maxlineid starts
            // from the highest stored LINE_ID.
            if (!IsOrderInsert)
            {
                if (receiptmodel.receipt_detail != null && receiptmodel.receipt_detail.Count > 0)
                {
                    var Querylist = receiptDetailRepository.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
                    maxlineid = Querylist == null || Querylist.Count == 0 ? 0 : Querylist.FirstOrDefault(x => x.LINE_ID == Querylist.Max(xx => xx.LINE_ID)).LINE_ID;
                }
            }
            // From here on the loop reads and changes the converted items in detailLines, and
            // failures are reported with these items, not with the entries of objectList.
            var detailLines = objectList.Select(s => (s as ReceiptDetailEditDTO).ToConvertValue<ReceiptDetailEditDTO>()).ToList();
            // LPN reuse check for palletized creation: a line's LPN that sits on another receipt
            // with status code 10, or that still holds inventory above zero, aborts the whole call
            // and names the offending LPN ids.
            if (createByPalletized)
            {
                var lpnIds = detailLines.Select(d => d.LPN_ID).Distinct().ToList();
                var listOldLpnData = receiptDetailRepository.GetByQuery(d => d.RECEIPT_ID != receiptid && lpnIds.Contains(d.LPN_ID) && d.RECEIPT_STATUS_SC == 10);
                if (listOldLpnData != null && listOldLpnData.Count > 0)
                {
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000075"), string.Join(",", listOldLpnData.Select(d => d.LPN_ID).Distinct().ToList())));
                }
                var listInvLpnData = vinvLinepositionLpn.GetByQuery(l => lpnIds.Contains(l.LPN_ID) && l.INV_QTY > 0);
                if (listInvLpnData != null && listInvLpnData.Count > 0)
                {
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000075"), string.Join(",", listInvLpnData.Select(d => d.LPN_ID).Distinct().ToList())));
                }
            }
            var updateLPNList = new List<lpn>();
            if (receiptmodel == null)
            {
                receiptmodel = receiptRepository.GetByID(receiptid);
            }
            if (receiptmodel == null)
            {
                throw new BusinessException(string.Format(C.R("InboundOrderService_Check1"), receiptid));
            }
            var lineew = receiptDetailRepository.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
            if (lineew.Any())
            {
                maxlineid = lineew.Max(n => n.LINE_ID);
            }
            // Lines pass through InitBomDetail before any lookups, so the SKU, pack, location and
            // LPN id sets below are gathered from its output.
            detailLines = InitBomDetail(detailLines, unity);
            var listLpnDb = new List<lpn>();
            // Existing UDF and lot rows for the receipt are loaded once; the update branch matches
            // them by LINE_ID instead of querying per line.
            var receiptDetailLpns = receiptDetailLpnRepository.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
            var udfs = receiptDetailUdfRepository.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
            var dtolot = receiptDetailLotRepository.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
            crud.GetByID<receipt_arrival>(receiptid);
            crud.GetByID<receipt_trade_partner>(receiptid);
            crud.GetByID<receipt_transport>(receiptid);
            crud.GetByID<receipt_udf>(receiptid);
            // SKU ids of all lines are gathered so the owner cache is filled in one pass before
            // the loop reads SKUs, rules and UDFs per line.
            var skuids = detailLines.Select(s => s.SKU_ID).Distinct().ToArray();

            // 预先缓存下货主信息
            cacheOwnerInfo.AddSkus(receiptmodel.SKU_OWNER_ID, skuids);
            cacheOwnerInfo.AddSkuRules(receiptmodel.SKU_OWNER_ID, skuids);
            cacheOwnerInfo.AddSkuUdfs(receiptmodel.SKU_OWNER_ID, skuids);

            // Pack ids given on lines are registered up front. When no line gives one, every pack
            // id of the SKU owner's cached SKUs is registered instead, since each line will fall
            // back to its SKU's pack.
            var packids = detailLines.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();
            if (packids.Count == 0)
            {
                packids = cacheOwnerInfo.GetSkus(receiptmodel.SKU_OWNER_ID).Select(n => n.PACK_ID).Distinct().ToList();
            }
            // Locations and LPNs named by lines are fetched in single queries; the loop checks
            // each line against these lists rather than the database.
            var locIds = detailLines.Where(w => !string.IsNullOrEmpty(w.LOC)).Select(s => s.LOC).Distinct().ToList();
            var locList = new List<location>();
            if (locIds.Count > 0)
            {
                locList = crud.GetByQuery<location>(q => locIds.Contains(q.LOC), true);
            }
            var detailLpnIds = detailLines.Where(w => !string.IsNullOrEmpty(w.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList();
            if (detailLpnIds.Count > 0)
            {
                updateLPNList = crud.GetByQuery<lpn>(q => detailLpnIds.Contains(q.LPN_ID), true);
            }
            skuPackService.Register2(packids);
            // 预先缓存下业务系统设置
            cacheSetting.Register(receiptmodel.OWNER_ID, new string[] { "SYS-10016", "SYS-10032", "SYS-10015" });
            owner_work_setting setting = cacheSetting.Get("SYS-10032");
            owner_work_setting setting_102 = cacheSetting.Get("SYS-10165");
            cacheReceiptRelatedData.Register(receiptmodel.RECEIPT_ID);//预读取入库单明细数据(表头，交接人，运输人，货方，Udf)
            // Each line runs in its own try: any exception, business or otherwise, adds a [line,
            // message] pair to the result and the loop moves to the next line.
            for (int i = 0; i < detailLines.Count; i++)
            {
                var item = detailLines[i];
                try
                {
                    // Warehouse and receipt type always come from the header, overriding whatever
                    // the line carried.
                    item.WH_ID = receiptmodel.WH_ID;
                    item.RECEIPT_TYPE_SC = receiptmodel.RECEIPT_TYPE_SC;
                    // This check sees the quantity as entered, before it is multiplied by the pack
                    // quantity further down.
                    if (!allowExpectedQtyZero && item.EXPECTED_QTY <= 0)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000076"));
                    }
                    //内部新增明细时默认状态为新建
                    if (string.IsNullOrWhiteSpace(item.RECEIPT_STATUS_SC))
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                    }

                    var receiptdetailmodel = (receipt_detail)null;
                    // An existing line is looked up by (RECEIPT_ID, LINE_ID) through the
                    // import-setting helper when LINE_ID is non-zero. If that finds nothing, a
                    // positive EXTERNAL_LINE_ID is tried when allowed. Finding nothing makes this
                    // line an insert.
                    if (!IsOrderInsert)
                    {
                        receiptdetailmodel = item.LINE_ID == 0 ? null : CommonMethod.GetImportSetting<receipt_detail, ReceiptDetailEditDTO>(receiptDetailRepository, importsetting, item, new object[] { item.RECEIPT_ID, item.LINE_ID });

                        if (receiptdetailmodel == null && item.EXTERNAL_LINE_ID != null && item.EXTERNAL_LINE_ID > 0 && isAllowSearchByExtnalLineId)
                        {
                            receiptdetailmodel = receiptDetailRepository.GetByQuery(q => q.RECEIPT_ID == item.RECEIPT_ID && q.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID).FirstOrDefault();
                        }
                    }
                    // Owner and SKU owner default to the header's; a line naming a different one
                    // is rejected, so every saved line shares the header's owners.
                    if (string.IsNullOrEmpty(item.OWNER_ID))
                    {
                        item.OWNER_ID = receiptmodel.OWNER_ID;
                    }
                    else if (item.OWNER_ID != receiptmodel.OWNER_ID)
                    {
                        throw new BusinessException(C.R("BaseInfoService_000010") + item.OWNER_ID + "," + C.R("InboundInfoService_000021"));
                    }
                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        item.SKU_OWNER_ID = receiptmodel.SKU_OWNER_ID;
                    }
                    else if (item.SKU_OWNER_ID != receiptmodel.SKU_OWNER_ID)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000007") + item.SKU_OWNER_ID + "," + C.R("InboundInfoService_000021"));
                    }
                    // Vendor, PO, inbound and external receipt ids are only filled when blank;
                    // values the line already carries are kept.
                    if (string.IsNullOrEmpty(item.VENDOR_ID))
                    {
                        item.VENDOR_ID = receiptmodel.VENDOR_ID;
                        item.VENDOR_NAME = receiptmodel.VENDOR_NAME;
                    }
                    if (string.IsNullOrEmpty(item.PO_ID))
                    {
                        item.PO_ID = receiptmodel.PO_ID;
                    }
                    if (string.IsNullOrEmpty(item.INBOUND_ID))
                    {
                        item.INBOUND_ID = receiptmodel.INBOUND_ID;
                    }
                    if (string.IsNullOrEmpty(item.EXTERNAL_RECEIPT_ID))
                    {
                        item.EXTERNAL_RECEIPT_ID = receiptmodel.EXTERNAL_RECEIPT_ID;
                    }
                    // The SKU must be in the owner cache and not marked inactive. The cached SKU's
                    // OWNER_ID and SKU_ID are then written back onto the line.
                    var skumodel = cacheOwnerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID, true);
                    if (skumodel == null)
                        throw new BusinessException(item.SKU_ID + "," + C.R("VAS_000260"));
                    if (skumodel.IS_ACTIVE == "N")
                    {
                        throw new BusinessException(skumodel.SKU_ID + C.R("VAS_000261"));
                    }
                    item.SKU_OWNER_ID = skumodel.OWNER_ID;
                    item.SKU_ID = skumodel.SKU_ID;
                    location locmodelcache = null;
                    // A location is accepted only if it was in the preloaded locList; the line
                    // then takes the stored LOC value.
                    if (!string.IsNullOrWhiteSpace(item.LOC))
                    {
                        if (!locs.ContainsKey(item.LOC))
                        {
                            locmodelcache = locList.FirstOrDefault(x => x.LOC == item.LOC);
                            if (locmodelcache != null)
                            {
                                locs.Add(item.LOC, locmodelcache);
                            }
                        }
                        if (!locs.ContainsKey(item.LOC))
                        {
                            throw new BusinessException(item.LOC + "," + C.R("InboundInfoService_000060"));
                        }
                        else
                        {
                            item.LOC = locs[item.LOC].LOC;
                        }
                    }
                    item.SKU_NAME = string.IsNullOrEmpty(item.SKU_NAME) ? skumodel.SKU_NAME : item.SKU_NAME;
                    // PACK_ID falls back to the SKU's pack. The pack must exist and have an EA
                    // level, whose UOM becomes the default for both EA_UOM_ID and UOM_ID.
                    item.PACK_ID = string.IsNullOrEmpty(item.PACK_ID) ? skumodel.PACK_ID : item.PACK_ID;
                    if (string.IsNullOrEmpty(item.PACK_ID))
                    {
                        throw new BusinessException(item.PACK_ID + C.R("包装不存在"));
                    }
                    skuPackService.Init(item.PACK_ID);
                    if (!skuPackService.HasPack)
                        throw new BusinessException(item.PACK_ID + "," + C.R("VAS_000253"));
                    if (skuPackService.EAPack == null)
                    {
                        throw new BusinessException(string.Format(C.R("InboundOrderService_Check2"), item.SKU_ID, item.PACK_ID));
                    }
                    var eauomid = skuPackService.EAPack.UOM_ID;
                    item.EA_UOM_ID = string.IsNullOrEmpty(item.EA_UOM_ID) ? eauomid : item.EA_UOM_ID;
                    item.UOM_ID = string.IsNullOrEmpty(item.UOM_ID) ? eauomid : item.UOM_ID;

                    // If UOM_ID is not a UOM of the pack, it is retried as a UOM id or name from
                    // the uom table, so a line may give the unit by name; no match either way
                    // rejects the line.
                    var mdl = skuPackService.GetPackByUom(item.UOM_ID);
                    if (mdl == null)
                    {
                        var uomOjb = crud.Get<uom>(d => d.UOM_ID == item.UOM_ID || d.UOM_NAME == item.UOM_ID);
                        if (uomOjb != null)
                        {
                            mdl = skuPackService.GetPackByUom(uomOjb.UOM_ID);
                        }
                        if (mdl == null)
                        {
                            throw new BusinessException(string.Format(C.R("InboundOrderService_Check3"), item.SKU_ID, item.PACK_ID, item.UOM_ID));
                        }
                    }

                    // EXPECTED_QTY is turned into base units: 3 in a UOM whose PACK_QTY is 12
                    // becomes 36. ORIGINAL_QTY takes the scaled value for operation "new", or when
                    // it was empty or zero.
                    var packqty = (decimal)mdl.PACK_QTY;
                    item.PACK_QTY = packqty;

                    item.EXPECTED_QTY = item.EXPECTED_QTY * packqty;
                    if (operation == "new" || item.ORIGINAL_QTY.GetValueOrDefault() == 0)
                    {
                        item.ORIGINAL_QTY = item.EXPECTED_QTY;
                    }

                    var skuRuleModel = cacheOwnerInfo.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID);
                    // Only for new lines, blank or zero measures default from the SKU and blank or
                    // zero unit price from its rule. Blank or zero totals derive as measure times
                    // scaled quantity, e.g. GROSS_WGT 0.5 and EXPECTED_QTY 36 give TOTAL_GROSS_WGT
                    // 18.
                    if (receiptdetailmodel == null)
                    {
                        item.LENGTH = item.LENGTH == null || item.LENGTH == 0 ? skumodel.LENGTH : item.LENGTH;
                        item.WIDTH = item.WIDTH == null || item.WIDTH == 0 ? skumodel.WIDTH : item.WIDTH;
                        item.HEIGHT = item.HEIGHT == null || item.HEIGHT == 0 ? skumodel.HEIGHT : item.HEIGHT;
                        item.VOLUME = item.VOLUME == null || item.VOLUME == 0 ? skumodel.VOLUME : item.VOLUME;
                        item.GROSS_WGT = item.GROSS_WGT == null || item.GROSS_WGT == 0 ? skumodel.GROSS_WGT : item.GROSS_WGT;
                        item.NET_WGT = item.NET_WGT == null || item.NET_WGT == 0 ? skumodel.NET_WGT : item.NET_WGT;
                        item.UNIT_PRICE = item.UNIT_PRICE == null || item.UNIT_PRICE == 0 ? skuRuleModel?.PO_PRICE : item.UNIT_PRICE;

                        item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == null || item.TOTAL_GROSS_WGT == 0 ? item.GROSS_WGT * item.EXPECTED_QTY : item.TOTAL_GROSS_WGT;
                        item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == null || item.TOTAL_NET_WGT == 0 ? item.NET_WGT * item.EXPECTED_QTY : item.TOTAL_NET_WGT;
                        item.TOTAL_VOLUME = item.TOTAL_VOLUME == null || item.TOTAL_VOLUME == 0 ? item.VOLUME * item.EXPECTED_QTY : item.TOTAL_VOLUME;
                        item.TOTAL_AMOUNT = item.TOTAL_AMOUNT == null || item.TOTAL_AMOUNT == 0 ? item.UNIT_PRICE * item.EXPECTED_QTY : item.TOTAL_AMOUNT;
                    }

                    // Adding a line to a New receipt is always allowed. Otherwise, when setting
                    // has a value, the insert is refused only if the header status is Arrival,
                    // PartPalletized, Palletized or PartReceived and appears in setting's comma
                    // list. A non-numeric entry makes int.Parse throw and fails the line. When
                    // only setting_102 has a value, the status or receipt type must occur as text
                    // within it. With neither, any non-New status is refused.
                    if (receiptdetailmodel == null)
                    {
                        //判断入库单状态
                        if (setting != null && setting.VALUE != null && !string.IsNullOrEmpty(setting.VALUE.Trim()))
                        {
                            if (setting.VALUE.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(w => new int[] { ReceiptStatus.Arrival, ReceiptStatus.PartPalletized, ReceiptStatus.Palletized, ReceiptStatus.PartReceived }.Contains(int.Parse(w))).Select(s => int.Parse(s)).ToList().Contains(receiptmodel.RECEIPT_STATUS_SC) && receiptmodel.RECEIPT_STATUS_SC != ReceiptStatus.New)
                            {
                                throw new BusinessException(receiptid + C.R("InboundInfoService_000077"));
                            }
                        }
                        else if (setting_102 != null && !string.IsNullOrEmpty(setting_102.VALUE) && !string.IsNullOrEmpty(setting_102.VALUE.Trim()))
                        {
                            if (receiptmodel.RECEIPT_STATUS_SC != ReceiptStatus.New)
                            {
                                if (!setting_102.VALUE.Contains(receiptmodel.RECEIPT_STATUS_SC.ToString()) && !setting_102.VALUE.Contains(receiptmodel.RECEIPT_TYPE_SC))
                                {
                                    throw new BusinessException(receiptid + C.R("InboundInfoService_000078"));
                                }
                            }
                        }
                        else if (receiptmodel.RECEIPT_STATUS_SC != ReceiptStatus.New)
                        {
                            throw new BusinessException(receiptid + C.R("InboundInfoService_000078"));
                        }

                        // Edit control is checked for insert, then the line id is assigned.
                        // maxlineid rises by one for each new line even when the line keeps its
                        // own non-zero LINE_ID. ORIGINAL_LINE_ID copies the final id.
                        CheckEditControl(unity, item.OWNER_ID, receiptmodel.RECEIPT_TYPE_SC, receiptmodel.RECEIPT_FROM_SC, EnumEditControl.Module_ReceiptDetail_Insert, null, null, IsOrderInsert);
                        CommonMethod.CheckUpdateData("INSERT", importsetting, null, null);
                        maxlineid++;
                        item.LINE_ID = item.LINE_ID != 0 ? item.LINE_ID : maxlineid;
                        item.ORIGINAL_LINE_ID = item.LINE_ID;

                        var isLpnIdChanged = false;

                        // The pre-send hook sees the line before any default rules change it.
                        receiptAppService.CreateReceiptDetailPreSendMessage(item);
                        // When the owner has default rules, they receive the header (mapped with
                        // its arrival, transport, partner and UDF parts, falling back to the
                        // related-data cache) and the SKU with its rule, UDF and alias. The rules
                        // then fill the line. The LPN id is kept first so a rule that changes it
                        // can be detected.
                        if (isSetDefaultVal)
                        {
                            var processor = unity.Resolve<DataDefaultRuleInboundDetailProcessor>();
                            processor.Init(item.OWNER_ID);
                            if (processor.HasSetting)
                            {
                                var lpnId = item.LPN_ID;
                                processor.SetReceiptDetailData(item);

                                var receiptDto = new ReceiptEditDTO();
                                Mapper.Map<receipt, ReceiptEditDTO>(receiptmodel, receiptDto);
                                var arrival = receiptmodel.receipt_arrival ?? cacheReceiptRelatedData.GetReceiptArrival();
                                var transprot = receiptmodel.receipt_transport ?? cacheReceiptRelatedData.GetTransports();
                                var partner = receiptmodel.receipt_trade_partner ?? cacheReceiptRelatedData.GetPartner();
                                var udf = receiptUdfRepository.GetByID(receiptmodel.RECEIPT_ID) ?? cacheReceiptRelatedData.GetUdf();
                                Mapper.Map<receipt_arrival, ReceiptEditDTO>(arrival, receiptDto);
                                Mapper.Map<receipt_transport, ReceiptEditDTO>(transprot, receiptDto);
                                Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(partner, receiptDto);
                                Mapper.Map<receipt_udf, ReceiptEditDTO>(udf, receiptDto);

                                receiptDto.OWNER_ID = receiptmodel.OWNER_ID;
                                processor.SetReceiptData(receiptDto);

                                SkuEditDTO skuDto = null;
                                if (skumodel != null)
                                {
                                    skuDto = Mapper.Map<sku, SkuEditDTO>(skumodel);
                                    if (skuRuleModel != null)
                                    {
                                        Mapper.Map<sku_rule, SkuEditDTO>(skuRuleModel, skuDto);
                                    }
                                    var skuUdf = cacheOwnerInfo.GetSkuUdf(skumodel.OWNER_ID, skumodel.SKU_ID);
                                    if (skuUdf != null)
                                    {
                                        Mapper.Map<sku_udf, SkuEditDTO>(skuUdf, skuDto);
                                    }
                                    var alias = cacheOwnerInfo.GetSkuAlias(skumodel.OWNER_ID, skumodel.SKU_ID);
                                    if (alias != null)
                                    {
                                        Mapper.Map<sku_alias, SkuEditDTO>(alias, skuDto);
                                    }
                                }
                                processor.SetSkuData(skuDto);
                                processor.SetDataDefault(item);

                                //默认规则赋值后，判断LpnId是否发生变化，即LpnId的默认规则是否赋值
                                isLpnIdChanged = item.LPN_ID != lpnId;
                            }
                        }

                        // Lot attributes are checked only when IsCheckLotRequired allows it for
                        // this line, and after defaults so rule-filled attributes count.
                        if (IsCheckLotRequired(cacheReceiptRelatedData, cacheOwnerInfo, item))
                        {
                            CheckLotAttribute(unity, item);
                        }

                        // The new detail row is built from the finished line; a zero
                        // DISTRIBUTE_STATUS_SC is replaced with ProcessStatus.New. The row is only
                        // queued in detailList here, not written.
                        receiptdetailmodel = Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(item, new receipt_detail());
                        AutoFillModelData(receiptdetailmodel);
                        CommonMethod.ConvertNULL(receiptdetailmodel, true);
                        if (receiptdetailmodel.DISTRIBUTE_STATUS_SC == 0)
                        {
                            receiptdetailmodel.DISTRIBUTE_STATUS_SC = ProcessStatus.New;
                        }
                        detailList.Add(receiptdetailmodel);

                        // Header totals are adjusted per inserted line only when isUpdateOrderInfo
                        // is set; the update branch adjusts them unconditionally.
                        if (isUpdateOrderInfo)
                        {
                            UpdateReceiptTotalQTY(receiptmodel, null, receiptdetailmodel, "insert", cacheSetting);
                        }
                        // Lot and UDF rows are queued for each new line; the lot row receives the
                        // owner's inbound lot defaults and is flagged IS_CHECK_MUSTLOT "Y".
                        var lotmodel = Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(item, new receipt_detail_lot());
                        CommonMethod.SetLotAttrDefault2<receipt_detail_lot>(unity, lotmodel, "IN", receiptdetailmodel.SKU_OWNER_ID, receiptdetailmodel.OWNER_ID, receiptdetailmodel.SKU_ID);
                        AutoFillModelData(lotmodel);
                        lotmodel.IS_CHECK_MUSTLOT = "Y";
                        locklist.Add(lotmodel);

                        var udfmodel = Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(item, new receipt_detail_udf());
                        AutoFillModelData(udfmodel);
                        udflist.Add(udfmodel);
                        // An lpn row is only considered when the line's LPN is set, is not
                        // DataNull.TheNull and was not handled earlier in this batch. If it was
                        // not preloaded and a default rule changed the id, the database is checked
                        // first. Failing both, a fresh lpn with zero quantity, status "OK" and
                        // active "Y" is queued.
                        if (!string.IsNullOrEmpty(receiptdetailmodel.LPN_ID) && receiptdetailmodel.LPN_ID != DataNull.TheNull && !lpnids.Contains(receiptdetailmodel.LPN_ID))
                        {
                            var model = updateLPNList.FirstOrDefault(n => n.LPN_ID == receiptdetailmodel.LPN_ID);
                            if (model == null)
                            {
                                if (isLpnIdChanged)
                                {
                                    model = crud.Get<lpn>(n => n.LPN_ID == receiptdetailmodel.LPN_ID);
                                    if (model != null)
                                    {
                                        updateLPNList.Add(model);
                                    }
                                }

                                if (model == null)
                                {
                                    model = new lpn();
                                    model.LPN_ID = receiptdetailmodel.LPN_ID;
                                    model.INV_QTY = 0;
                                    model.STATUS = "OK";
                                    model.IS_ACTIVE = "Y";
                                    AutoFillModelData(model);
                                    listLpnDb.Add(model);
                                }
                            }
                            lpnids.Add(receiptdetailmodel.LPN_ID);
                        }
                    }
                    else
                    {
                        // An existing line keeps its LINE_ID. Its totals are always recomputed as
                        // measure times scaled quantity, a null measure giving zero, so totals
                        // sent by the caller are replaced, unlike on insert.
                        item.LINE_ID = receiptdetailmodel.LINE_ID;
                        item.TOTAL_GROSS_WGT = item.GROSS_WGT == null ? 0 * item.EXPECTED_QTY : item.GROSS_WGT * item.EXPECTED_QTY;
                        item.TOTAL_NET_WGT = item.NET_WGT == null ? 0 * item.EXPECTED_QTY : item.NET_WGT * item.EXPECTED_QTY;
                        item.TOTAL_VOLUME = item.VOLUME == null ? 0 * item.EXPECTED_QTY : item.VOLUME * item.EXPECTED_QTY;
                        item.TOTAL_AMOUNT = item.UNIT_PRICE == null ? 0 * item.EXPECTED_QTY : item.UNIT_PRICE * item.EXPECTED_QTY;
                        if (receiptdetailmodel.RECEIPT_STATUS_SC != OrderStatus.New)//仅新建的入库单明细可修改
                        {
                            // Convert.ToInt32 throws on a non-numeric status; the catch then
                            // reports that message instead.
                            if (receiptdetailmodel.RECEIPT_STATUS_SC != Convert.ToInt32(item.RECEIPT_STATUS_SC))//当传入的入库明细状态与数据库中的状态不一致时
                                resultlist.Add(new List<object>() { item, C.R("InboundInfoService_000079") });
                            continue;
                        }

                        if (IsCheckLotRequired(cacheReceiptRelatedData, cacheOwnerInfo, item))
                        {
                            CheckLotAttribute(unity, item);
                        }

                        // Old values for edit control come from the stored row plus its UDF row,
                        // so the modify rules can compare them with the incoming line.
                        var updateUdf_SSCC = udfs.Where(d => d.LINE_ID == item.LINE_ID).FirstOrDefault();
                        var updateUdf_PACK_UOM = udfs.Where(d => d.LINE_ID == item.LINE_ID).FirstOrDefault();
                        var oldModel = new ReceiptDetailEditDTO();
                        Mapper.Map<receipt_detail, ReceiptDetailEditDTO>(receiptdetailmodel, oldModel);
                        Mapper.Map<receipt_detail_udf, ReceiptDetailEditDTO>(updateUdf_PACK_UOM, oldModel);
                        Mapper.Map<receipt_detail_udf, ReceiptDetailEditDTO>(updateUdf_SSCC, oldModel);
                        CheckEditControl(unity, item.OWNER_ID, receiptmodel.RECEIPT_TYPE_SC, receiptmodel.RECEIPT_FROM_SC, EnumEditControl.Module_ReceiptDetail_Modify, oldModel, item, false);

                        CommonMethod.UpdateQty(item, 0, new[] { "ORIGINAL_QTY", "PACK_QTY", "EXPECTED_QTY" });
                        // With an import setting, the incoming line is passed through
                        // CheckUpdateData against the stored row, and its returned object replaces
                        // item for the rest of the update.
                        if (importsetting != null)
                        {
                            item = CommonMethod.CheckUpdateData("UPDATE", importsetting, item, Mapper.Map<receipt_detail, ReceiptDetailEditDTO>(receiptdetailmodel, new ReceiptDetailEditDTO())) as ReceiptDetailEditDTO;
                        }
                        CommonMethod.ConvertNULL(receiptdetailmodel, true);
                        // Header totals receive the stored row and a row mapped from the new
                        // values. This must run before the next line maps the new values onto
                        // receiptdetailmodel and overwrites the old ones.
                        UpdateReceiptTotalQTY(receiptmodel, receiptdetailmodel, Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(item, new receipt_detail()), "update", null);
                        Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(item, receiptdetailmodel);
                        AutoFillModelData(receiptdetailmodel);
                        CommonMethod.ConvertNULL(receiptdetailmodel, true);
                        receiptDetailRepository.Update(receiptdetailmodel);

                        // Unlike inserts, lot and UDF rows of an updated line go straight to their
                        // repositories. A missing lot row is created with defaults; an existing
                        // one is overwritten from the line.
                        var lotmodel = dtolot.FirstOrDefault(n => n.RECEIPT_ID == receiptdetailmodel.RECEIPT_ID && n.LINE_ID == item.LINE_ID);
                        if (lotmodel == null)
                        {
                            lotmodel = Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(item, new receipt_detail_lot());
                            CommonMethod.SetLotAttrDefault<receipt_detail_lot>(unity, lotmodel, "IN", receiptdetailmodel.SKU_OWNER_ID, receiptdetailmodel.OWNER_ID, receiptdetailmodel.SKU_ID);
                            AutoFillModelData(lotmodel);
                            lotmodel.IS_CHECK_MUSTLOT = "Y";
                            receiptDetailLotRepository.Insert(lotmodel);
                        }
                        else
                        {
                            if (importsetting != null)
                            {
                                item = CommonMethod.CheckUpdateData("UPDATE", importsetting, item, Mapper.Map<receipt_detail_lot, ReceiptDetailEditDTO>(lotmodel, new ReceiptDetailEditDTO())) as ReceiptDetailEditDTO;
                            }
                            Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(item, lotmodel);
                            AutoFillModelData(lotmodel);
                            lotmodel.IS_CHECK_MUSTLOT = "Y";
                            receiptDetailLotRepository.Update(lotmodel);
                        }

                        if (updateUdf_SSCC == null)
                        {
                            updateUdf_SSCC = Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(item, new receipt_detail_udf());
                            // A missing UDF row is inserted only when DTOValueIsNull reports its
                            // RECEIPT_ID as set.
                            if (!CommonMethod.DTOValueIsNull(updateUdf_SSCC, "RECEIPT_ID"))
                            {
                                AutoFillModelData(updateUdf_SSCC);
                                receiptDetailUdfRepository.Insert(updateUdf_SSCC);
                            }
                        }
                        else
                        {
                            if (importsetting != null)
                            {
                                item = CommonMethod.CheckUpdateData("UPDATE", importsetting, item, Mapper.Map<receipt_detail_udf, ReceiptDetailEditDTO>(updateUdf_SSCC, new ReceiptDetailEditDTO())) as ReceiptDetailEditDTO;
                            }
                            Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(item, updateUdf_SSCC);
                            AutoFillModelData(updateUdf_SSCC);
                            receiptDetailUdfRepository.Update(updateUdf_SSCC);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is kept. Rows already queued for this line before the
                    // exception stay queued.
                    resultlist.Add(new List<object>() { item, ex.Message });
                }
            }
            // Queued rows go to unitOfWorkWrap when one is given; otherwise they are added to the
            // context and persist only when the caller commits _unitofWork.
            if (detailList.Count > 0)
            {
                if (unitOfWorkWrap != null)
                {
                    unitOfWorkWrap.Insert(detailList);
                }
                else
                {
                    _unitofWork.DataContext.receipt_detail.AddRange(detailList);
                }
            }

            if (locklist.Count > 0)
            {
                if (unitOfWorkWrap != null)
                {
                    unitOfWorkWrap.Insert(locklist);
                }
                else
                _unitofWork.DataContext.receipt_detail_lot.AddRange(locklist);
            }

            if (udflist.Count > 0)
            {
                if (unitOfWorkWrap != null)
                {
                    unitOfWorkWrap.Insert(udflist);
                }
                else
                    _unitofWork.DataContext.receipt_detail_udf.AddRange(udflist);
            }

            // New LPNs are written as INSERT statements generated from the entities, with LPN_ID
            // passed to the builder as the key column. When executed directly, Oracle text is
            // first split on ';' into single statements, and each runs at this point rather than
            // at commit.
            if (listLpnDb.Count > 0)
            {
                var lstColString = CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr(((scmwmsContext)_unitofWork.DataContext).Database.IsOracle(), listLpnDb, true, null, new string[] { "LPN_ID" });
                if (unitOfWorkWrap != null)
                {
                    lstColString.ForEach(s => unitOfWorkWrap.InsertBySql(s));
                }
                else
                {
                    if (((scmwmsContext)_unitofWork.DataContext).Database.IsOracle())
                    {
                        lstColString = lstColString.SelectMany(s => s.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries)).ToList();
                    }
                    lstColString.ForEach(s => _unitofWork.DataContext.Database.ExecuteSqlRaw(s));
                }
            }
            // The header is updated last so it carries the totals adjusted for every processed
            // line; the returned list holds one [line, message] pair per reported line.
            receiptRepository.Update(receiptmodel);
            return resultlist;
        }
    }
}
