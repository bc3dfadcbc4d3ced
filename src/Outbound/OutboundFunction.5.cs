/*
 * Builds the stockup detail records (shipping_stockup_detail) for one shipping order line. It
 * works out how much of the line is still not covered, chooses the allocation and stockup rules,
 * asks the allocation engine for inventory, and turns each allocated inventory row into a stockup
 * line. GenerateStockupInfo resolves its repositories and helpers from the passed IWmsWorkContext.
 * It reads the instance members AssignAllocateRuleId and rotationRuleId, and it resets and refills
 * _inventories. Progress and errors are appended to dicLogBusinessList[busID], and the records are
 * returned after GenerateUomEASumData processes them.
 */
using Quantum.FrameWorkCore.WebUI;
using Autofac;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nx.MetaData;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Container;
using Quantum.FrameWorkCore.CoreEx.Uid;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using QuantumFrameworkCore.SerializeUtils;
using QuantumFrameworkCore.WebApi;
using QuantumFrameworkCore.WebUI;
using QuantumFrameworkCore.WebWork.LogOutput.ExcelLog;
using SCM.Contract.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InternalCall;
using SCM.WMS7.DTO.InternalCall.Parameter;
using SCM.WMS7.DTO.Standard;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business.Cancel;
using SCM.WMS7.Service.Business.Inbound.PreReceive;
using SCM.WMS7.Service.Business.LocationAdjustment;
using SCM.WMS7.Service.Business.LocationRegion;
using SCM.WMS7.Service.Business.Probation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConstraintMatch;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData;
using SCM.WMS7.Service.Common.ExportToExcelFromList;
using SCM.WMS7.Service.Common.LocationRegionDispatch.DesProvide;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order;
using SCM.WMS7.Service.Cost;
using SCM.WMS7.Service.GenConfiguration;
using SCM.WMS7.Service.Inv.InvProvide;
using SCM.WMS7.Service.IService.IBusiness.Inbound.PreReceive;
using SCM.WMS7.Service.IService.IBusiness.LocationRegion;
using SCM.WMS7.Service.IService.IBusiness.LocationRegion.IDesProvide;
using SCM.WMS7.Service.IService.IBusiness.Outbound;
using SCM.WMS7.Service.IService.IBusiness.Probation;
using SCM.WMS7.Service.IService.IBusiness.Setting;
using SCM.WMS7.Service.IService.ICommon;
using SCM.WMS7.Service.IService.ICommon.PublicFuncIService;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.SerivceAgent.WMSApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 生成备货明细数据
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="nowStockupQty">本次指定的备货数量</param>
        /// <returns></returns>
        public List<shipping_stockup_detail> GenerateStockupInfo(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            Dictionary<string, List<string>> dicLogBusinessList,
            string busID,
            shipping_order_detail item,
            string userID,
            Dictionary<InvKey, Decimal> skuStockupUsedInvQtys,
            List<shipping_stockup_detail> otherStockupInfo,
            bool isMustAllStockuped = false,
            Decimal nowStockupQty = 0,
            v_shipping_detail_list detailViewData = null,
            decimal? surplusQty = null,
            SkuReplaceRatioQty allocationInfo = null,
            bool isAllowStockupEmpty = false
            )
        {
            var pack_qty = 1;
            shipping_order_detail shippingDetailmodel = null;
            // Holds the current business error text so the same message goes to the business log
            // and to the thrown exception.
            string err = string.Empty;

            // Dependencies are resolved from the caller's work context rather than injected, so
            // that context decides which instances are used.
            CrudRepositoryBase _baseRepository = unity.Resolve<CrudRepositoryBase>();
            CrudRepository<shipping_order> _shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();

            CrudRepository<shipping_trade_partner> _shipping_trade_partnerRepository
                = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            CrudRepository<shipping_detail_lot> _shipping_detail_lotRepository = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            CrudRepository<shipping_pick_detail> _shipping_pick_detailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_stockup_detail> _shipping_stockup_detailRepository = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            CrudRepository<allocate_rule> _allocateRuleRepository = unity.Resolve<CrudRepository<allocate_rule>>();
            CrudRepository<v_shipping_list> _v_sChippingListRepository = unity.Resolve<CrudRepository<v_shipping_list>>();
            CrudRepository<v_shipping_detail_list> _v_sChippingDetailListRepository =
                unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            CrudRepository<sku> _skuRepository = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<vendor> _vendorRepository = unity.Resolve<CrudRepository<vendor>>();
            CrudRepository<sku_rule> _sku_ruleRepository = unity.Resolve<CrudRepository<sku_rule>>();

            CrudRepository<owner> _ownerRepository = unity.Resolve<CrudRepository<owner>>();

            var storageRepo = unity.Resolve<CrudRepositoryBase>();
            OutboundCommonMethod outbMethod = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction outBoundFunction = unity.Resolve<OutboundFunction>();
            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            Common.InvTransRecord invTransRecord = unity.Resolve<Common.InvTransRecord>();
            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            CacheRuleInfo cacheRuleInfo = unity.Resolve<CacheRuleInfo>();
            CacheLocationData cacheLocationData = unity.Resolve<CacheLocationData>();
            IFlagStockupCreateDeviceTask IFlagStockupCreateDeviceTaskFlag = unity.Resolve<IFlagStockupCreateDeviceTask>();
            IConstraintMatchManager constraintMatchManager = unity.Resolve<IConstraintMatchManager>();

            List<shipping_stockup_detail> returnStatus = new List<shipping_stockup_detail>();
            AllocateInvProcessor allocateInvProcessor = unity.Resolve<AllocateInvProcessor>();
            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();


            try
            {
                // The order header must exist; its WH_ID and WAVE_ID are copied onto every stockup
                // record created below.
                shipping_order shipOrderMdl = _shippingOrderRepository.GetByID(item.SHIPPING_ORDER_ID);
                if (shipOrderMdl == null)
                {
                    throw new BusinessException(C.R("Outbound_000157"));
                }

                shippingDetailmodel = item;

                // Every log step indexes dicLogBusinessList[busID] directly, so the caller must
                // have created the list for busID before calling.
                dicLogBusinessList[busID].Add(C.R("Outbound_000192") + shippingDetailmodel.SKU_ID);




                // 计算剩下的备货量
                if (surplusQty == null)
                {
                    // Counts only open stockup lines, New or Processing, that still have quantity
                    // left to pick; their unpicked remainder already covers part of this order
                    // line.
                    var stockedupInfo = _baseRepository
                        .GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID ==
                        shippingDetailmodel.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == shippingDetailmodel.LINE_ID &&
                        (new int[] { OrderStockupStatus.New, OrderStockupStatus.Processing })
                        .Contains(p.STOCKUP_STATUS_SC) && p.STOCKUP_QTY - p.PICKED_QTY > 0);

                    // Quantity not yet covered by allocation, picking or shipping. Example:
                    // ordered 100, allocated 20, picked 10 and shipped 0 give 70; if open stockup
                    // lines still hold 30 unpicked, surplusQty becomes 40.
                    var needStockupQty = shippingDetailmodel.ORDER_QTY - shippingDetailmodel.ALLOCATED_QTY -
                        shippingDetailmodel.PICKED_QTY - shippingDetailmodel.SHIPPED_QTY;
                    var needStockupedQty = needStockupQty - stockedupInfo.Sum(p => p.STOCKUP_QTY - p.PICKED_QTY);
                    surplusQty = needStockupedQty;
                }

                // Covers both the computed value and a caller-supplied surplusQty, so a line that
                // is already fully covered fails here instead of allocating nothing.
                if (surplusQty <= 0)
                {
                    err = C.R("Outbound_000193");
                    dicLogBusinessList[busID].Add(err);
                    throw new BusinessException(err);
                }



                // The view row carries the line's allocation rule; a caller-supplied
                // detailViewData replaces it just below.
                v_shipping_detail_list shippingDetailListview = _v_sChippingDetailListRepository
                    .GetByQuery(q => q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID &&
                    q.LINE_ID == shippingDetailmodel.LINE_ID, true, true)
                        .FirstOrDefault();

                if (detailViewData != null)
                {
                    shippingDetailListview = detailViewData;
                }

                // PublicAllocateFunc receives this mapped copy, so the ALLOCATE_RULE_ID values
                // written onto shippingDetailListview further down land on the original row, not
                // on the copy.
                v_shipping_detail_list acusShippingDetailListview = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, v_shipping_detail_list>(shippingDetailListview);

                // Rule precedence: the view row's rule, then AssignAllocateRuleId when set, then,
                // for a replacement SKU, the replacement's own sku_rule, which overrides both
                // earlier choices even when its rule is null.
                string allocateRuleID = shippingDetailListview.ALLOCATE_RULE_ID;
                if (!string.IsNullOrEmpty(AssignAllocateRuleId))
                {
                    allocateRuleID = AssignAllocateRuleId;
                }
                string packId = shippingDetailmodel.PACK_ID;

                
                // 生成备货明细数据，默认备货货品信息为shippingDetailmodel.SKU_ID, 若果配置替代货品信息，部分用替代货品id生成备货单
                string skuId = item.SKU_ID;
                // A replacement only applies when allocationInfo names a different SKU; the
                // replacement's pack ID then also replaces the order line's pack on the new
                // records.
                if (allocationInfo != null && allocationInfo.SkuId != item.SKU_ID)
                {
                    skuId = allocationInfo.SkuId;
                    // Looked up by SKU_OWNER_ID, falling back to OWNER_ID, together with the
                    // replacement SKU ID.
                    allocateRuleID = _sku_ruleRepository.GetByID(item.SKU_OWNER_ID ?? item.OWNER_ID, allocationInfo.SkuId)?.ALLOCATE_RULE_ID;
                    packId = allocationInfo.PackId;
                }

                owner ownerModel = _ownerRepository.GetByID(item.OWNER_ID);

                // Fallback when no rule is known yet: the SKU's own sku_rule, then the order
                // owner's rule; with neither, the line cannot be allocated and the method throws.
                if (string.IsNullOrEmpty(allocateRuleID))
                {
                    // Looked up with item.SKU_OWNER_ID alone and skuId, which is the replacement
                    // SKU when one applies.
                    sku skuModel = _skuRepository.GetByID(item.SKU_OWNER_ID, skuId);
                    // 从货品的分配规则
                    if (skuModel != null && skuModel.sku_rule != null && !string.IsNullOrEmpty(skuModel.sku_rule.ALLOCATE_RULE_ID))
                    {
                        allocateRuleID = skuModel.sku_rule.ALLOCATE_RULE_ID;
                        // Written to the original view row, which is later handed to the order
                        // cache.
                        shippingDetailListview.ALLOCATE_RULE_ID = skuModel.sku_rule.ALLOCATE_RULE_ID;
                        dicLogBusinessList[busID].Add(C.R("Outbound_000194") + skuModel.sku_rule.ALLOCATE_RULE_ID);
                    }
                    else
                    {
                        // This is the order owner from OWNER_ID, not the SKU owner.
                        if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ALLOCATE_RULE_ID))
                        {
                            allocateRuleID = ownerModel.ALLOCATE_RULE_ID;
                            shippingDetailListview.ALLOCATE_RULE_ID = ownerModel.ALLOCATE_RULE_ID;
                            dicLogBusinessList[busID].Add(C.R("Outbound_000195") + ownerModel.ALLOCATE_RULE_ID);
                        }
                        else
                        {
                            err = C.R("Outbound_000165");
                            dicLogBusinessList[busID].Add(err);
                            throw new BusinessException(err);
                        }
                    }
                }
                else
                {
                    dicLogBusinessList[busID].Add(C.R("Outbound_000166") + shippingDetailListview.ALLOCATE_RULE_ID);
                }

                // 优先查询SKU中的备货规则
                string stockupRuleID = GetStockupRuleId(cacheOwnerInfo, item);
                // The stockup rule is resolved from the original order SKU even when a replacement
                // SKU is allocated; the cached lookups use SKU_OWNER_ID, falling back to OWNER_ID.
                sku_rule skuRuleData = cacheOwnerInfo.GetSkuRule(item.SKU_OWNER_ID ?? item.OWNER_ID, item.SKU_ID);

                owner ownerData = cacheOwnerInfo.GetOwner(item.SKU_OWNER_ID ?? item.OWNER_ID, false);

                // Precedence: the SKU rule's stockup rule, then the cached SKU owner's, then the
                // order owner's from the repository; if none is set, the value from
                // GetStockupRuleId stays.
                if (skuRuleData != null && !string.IsNullOrEmpty(skuRuleData.STOCKUP_RULE_ID))
                {
                    stockupRuleID = skuRuleData.STOCKUP_RULE_ID;
                    dicLogBusinessList[busID].Add(C.R("Outbound_000196") + skuRuleData.STOCKUP_RULE_ID);
                }
                else if (ownerData != null && !string.IsNullOrEmpty(ownerData.STOCKUP_RULE_ID))
                {
                    stockupRuleID = ownerData.STOCKUP_RULE_ID;
                    dicLogBusinessList[busID].Add(C.R("Outbound_000197") + "1-" + ownerData.STOCKUP_RULE_ID);
                }
                else if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.STOCKUP_RULE_ID))
                {
                    stockupRuleID = ownerModel.STOCKUP_RULE_ID;
                    dicLogBusinessList[busID].Add(C.R("Outbound_000197") + ownerModel.STOCKUP_RULE_ID);
                }


                // Whitespace-only IDs count as missing here, unlike the IsNullOrEmpty checks
                // above.
                if (string.IsNullOrWhiteSpace(stockupRuleID))
                {
                    err = C.R("Outbound_000198");
                    dicLogBusinessList[busID].Add(err);
                    throw new BusinessException(err);
                }

                // The ID must also resolve to a rule in the rule cache.
                stockup_rule stockupRuleData = cacheRuleInfo.GetStockupRule(stockupRuleID);
                if (stockupRuleData == null)
                {
                    err = $"备货规则：{stockupRuleID} 信息在当前系统不存在!";
                    dicLogBusinessList[busID].Add(err);
                    throw new BusinessException(err);
                }

                // The tracked fields name the vinventory properties copied from each inventory row
                // onto the new records; the same list goes to the inventory provider and to
                // GenerateUomEASumData.
                List<string> stockupfieldList =
                    GetTrackFields(GetStockupRuleDetail(stockupRuleData.STOCKUP_RULE_ID, cacheRuleInfo)).ToList();
                v_shipping_list shipOrderListMdl = _v_sChippingListRepository.GetByQuery(q =>
                    q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID, true, false).FirstOrDefault();

                // needAllocQty is in order-SKU units; for a replacement SKU it is converted before
                // allocation.
                Decimal needAllocQty = surplusQty.Value;

                //传入数量与剩下的计算所数量比较并赋值（前端传入，指定需备货数量）
                if (nowStockupQty > 0 && nowStockupQty < needAllocQty)
                {
                    // Example: a surplus of 40 and a request of 15 give 15; a request of 50 or 0
                    // leaves 40, because a request can only lower the target.
                    needAllocQty = nowStockupQty;
                    nowStockupQty = 0;
                }

                //需优先分配给这些未备货的数据
                if (otherStockupInfo.Count > 0)
                {
                    // Order IDs and line IDs are collected separately, so the query can return
                    // picks for unrelated pairings; the loop below narrows the picks to the exact
                    // order and line of each open record.
                    List<string> osiids = otherStockupInfo.Select(s => s.SHIPPING_ORDER_ID)
                        .Distinct().ToList();
                    List<decimal?> osilineids = otherStockupInfo.Select(s => s.ORDER_LINE_ID)
                        .Distinct().ToList();

                    List<shipping_pick_detail> picks = _shipping_pick_detailRepository.GetByQuery(q =>
                        osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID));

                    if (picks.Count > 0)
                    {
                        // Passed to every CommonMethod.GetDecReduceOnce call with a key of order
                        // ID and line ID joined by "|", so records of the same order line share
                        // one deduction state.
                        var deducted = new Dictionary<string, decimal>();
                        foreach (var osiitem in otherStockupInfo)
                        {
                            var osiitemPicks = picks.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID &&
                                        w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                            if (osiitemPicks != null && osiitemPicks.ToList().Count > 0)
                            {
                                // Lowers STOCKUP_QTY on the caller's own objects by the quantity
                                // already allocated on picks; the inventory provider, which
                                // receives otherStockupInfo, sees the reduced values.
                                osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, osiitemPicks.Sum(s => s.ALLOCATED_QTY));
                            }
                        }
                    }

                }

                         
                // Loads all stockup records of the whole order once; the line-numbering step later
                // filters them to this order line.
                var stockDetails = _shipping_stockup_detailRepository
                    .GetByQuery(q => q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID);

                // The device-task flag is primed here with the rule and the order line, then with
                // each inventory row later, and IsCreateDeviceTask is read for each record.
                IFlagStockupCreateDeviceTaskFlag.Init(stockupRuleData);
                IFlagStockupCreateDeviceTaskFlag.SetProcessOrderDetail(shippingDetailmodel);
                var allocateType = "Stockup";

                // The shared allocation helper gets the same owner and rule caches and the
                // instance's rotationRuleId before PublicAllocateFunc runs.
                outbMethod.SetOwnerData(cacheOwnerInfo);
                outbMethod.SetRuleData(cacheRuleInfo);
                outbMethod.SetAssignRotationRule(rotationRuleId);
                var allocateQty = needAllocQty;
                // allocateQty is the running remainder. It is converted to replacement units here,
                // then lowered by every created record until it reaches zero or the inventory runs
                // out.
                if (allocationInfo != null && allocationInfo.SkuId != item.SKU_ID)
                {
                    allocateQty = allocationInfo.GetOtherReplaceQty(allocateQty);
                }

                // The instance list is reset on each call, then collects each distinct inventory
                // row used by the new records.
                _inventories = new List<vinventory>();


                // If the result is not a Dictionary of rule details, the whole creation block is
                // skipped and an empty list is returned without the empty-result checks.
                var skuAllocRes = outbMethod.PublicAllocateFunc(allocateRuleID, acusShippingDetailListview, allocateQty,
                           unity, _unitofWork, userID, dicLogBusinessList, busID, "", allocateType, skuId)
                           as Dictionary<allocate_rule_detail, string>;

                if (skuAllocRes != null)
                {
                    //预先缓存属性
                    cacheShippingOrderRelatedData.Register(item.SHIPPING_ORDER_ID);

                    // Seeds the order's related-data cache with the order view and this line's
                    // view row already loaded here.
                    cacheShippingOrderRelatedData.SetData(vShippingList: shipOrderListMdl,
                                shippingOrderDetailViews: new List<v_shipping_detail_list>() { shippingDetailListview });

                    // Builds the inventory provider from the order line, the allocation results,
                    // the rotation rule, the pack, the target quantity, the open stockup records,
                    // the replacement info and the tracked fields; GetInvs then yields inventory
                    // in batches.
                    IInvProvide invs = unity.Resolve<IShippingOrderDetailStockupInvProvideFactory>()
                   .Init(shippingDetailmodel)
                   .SetAllocateInfoList(skuAllocRes, rotationRuleId, packId, allocateQty)
                   .SetOutboundFunctionService(this)
                   .SetOtherStockups(otherStockupInfo)
                   .SetSkuReplaceInfo(allocationInfo)
                   .SetStockRuleTrackFields(stockupfieldList)
                   .SetLogList(dicLogBusinessList[busID])
                   .Build();

                    PropertyInfo[] shippingDetailproperties = typeof(shipping_order_detail).GetProperties();
                    PropertyInfo[] shippingSdetailropertieslot = typeof(shipping_detail_lot).GetProperties();
                    PropertyInfo[] stockupDetailProperties = typeof(shipping_stockup_detail).GetProperties();

                    var shippingDetailModel = _shipping_detail_lotRepository.GetByID(shippingDetailmodel.SHIPPING_ORDER_ID, shippingDetailmodel.LINE_ID);

                    SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo.CalculatorStockupInfoBuilder.Create(unity, shipOrderListMdl, skuStockupUsedInvQtys);

                    // Each batch is turned into records until allocateQty is covered; later
                    // batches are only read when earlier ones fall short.
                    foreach (List<vinventory> invdata in invs.GetInvs())
                    {
                        decimal stockupLineId = 10000;

                        // 获取最大的行ID
                        var stockDetails2 = stockDetails.Concat(returnStatus).Where(s => s.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID &&
                                        s.ORDER_LINE_ID == shippingDetailmodel.LINE_ID);
                        // returnStatus is included so that a later batch continues after the
                        // records of earlier batches.
                        if (stockDetails2 != null && stockDetails2.Count() > 0)
                        {
                            stockupLineId = CommonMethod.GetDecValue(stockDetails2.Max(s => s.LINE_ID));
                            stockupLineId++;
                        }
                        else
                        {
                            stockupLineId = CommonMethod.GetDecValue(shippingDetailmodel.LINE_ID) * stockupLineId;
                        }


                        // 如果启用同一货品不支持序列号分配，则取同一个序列号下的所有库存
                        FilterAllocatedInvsForMoreAllocateRule(invdata);

                        Dictionary<vinventory, string> tmpInvLpns = new Dictionary<vinventory, string>();

                        // With an LPN tracking constraint checked on the SHIPPING_ORDER and
                        // LOCATION dimensions, each row's location is first registered in the
                        // location cache. When the order line does not match, the row's LPN_ID is
                        // blanked so its records carry no LPN, and the original value is kept in
                        // tmpInvLpns.
                        if (!string.IsNullOrEmpty(stockupRuleData.TRACKING_LPN_CONSTRAINTS_ID))
                        {
                            constraintMatchManager.SetDetails(stockupRuleData.TRACKING_LPN_CONSTRAINTS_ID, new[] { "SHIPPING_ORDER", "LOCATION" });

                            foreach (var inv in invdata)
                            {
                                cacheLocationData.Register(inv.LOC);

                                if (!constraintMatchManager.IsMatch(shippingDetailmodel))
                                {
                                    tmpInvLpns.Add(inv, inv.LPN_ID);
                                    inv.LPN_ID = string.Empty;
                                }
                            }
                        }

                        string[] stockupfieldList1 = stockupfieldList.ToArray();
                        dicLogBusinessList[busID].Add($@"备货规则:{stockupRuleID}，备货追踪字段：{string.Join(",", stockupfieldList1)}");
                        dicLogBusinessList[busID].Add($@"开放状态的备货明细:{otherStockupInfo.Count}条，备货追踪字段：{string.Join(",", stockupfieldList1)}");
                        // This is a shallow copy: the rows are shared, so changes to a row's
                        // fields are also visible through invdata.
                        var tmpInvdata = new List<vinventory>(invdata);

                        //校验批属性的每个key 都必须有值
                        var skuLotAttr = CacheMethod.GetSetting("SYS-DALBEDEX-10002", null, unity);
                        // When setting SYS-DALBEDEX-10002 is "Y", the batch must hold enough
                        // available quantity for the whole target, in replacement units when a
                        // replacement applies. Otherwise the method throws before
                        // GetInvWithNo3KeyLot reworks the rows against that need.
                        if (skuLotAttr != null && skuLotAttr.VALUE == "Y")
                        {
                            var needInvQty = allocationInfo != null && allocationInfo.SkuId != item.SKU_ID
                                ? allocationInfo.GetOtherReplaceQty(needAllocQty)
                                : needAllocQty;
                            // Every row must have AVAILABLE_QTY set here, because .Value is read
                            // directly.
                            if (tmpInvdata.Sum(d => d.AVAILABLE_QTY.Value) < needInvQty)
                            {
                                throw new BusinessException(C.R("可分配量不足,请检查!"));
                            }
                            //批属性Key未设置导致的LOT数据不全，需求数量被额外分配
                            tmpInvdata = GetInvWithNo3KeyLot(tmpInvdata, needInvQty);
                        }

                        //由箱获取包装明细
                        pack_detail currPackDetail = null;

                        var currPackageLevel = invs.Rule?.PACKAGE_LEVEL_SC ?? "1";
                        if (allocationInfo != null && allocationInfo.SkuId != shippingDetailmodel.SKU_ID)
                        {
                            currPackDetail = allocationInfo.PackDetails.FirstOrDefault(n => n.PACK_LEVEL == "1");

                            if (currPackDetail == null)
                            {
                                currPackDetail = new pack_detail { PACK_ID = allocationInfo.PackId, PACK_LEVEL = "1", PACK_QTY = pack_qty, UOM_ID = "EA" };

                            }
                        }
                        else
                        {
                            currPackDetail = CacheMethod.GetPackDetail(shippingDetailmodel.PACK_ID, currPackageLevel, unity);
                        }

                        // 检查余量并扣减余量
                        UpdateInvQty(shippingDetailmodel, tmpInvdata, dicLogBusinessList, busID, unity);

                        // Each returned entry pairs an inventory row with the quantity to take
                        // from it and an optional pack override with its whole-case flag.
                        var invs2 = invs.GetAllocateInvDatas(tmpInvdata);
                        Decimal allocTotalQty = invs2.Sum(s => s.Inv.AVAILABLE_QTY ?? 0);


                        // The customer comes from the order's trade partner record; with none,
                        // CUSTOMER_ID stays null.
                        var shippinTdradePartner = _shipping_trade_partnerRepository.GetByID(item.SHIPPING_ORDER_ID);

                        // Tracked fields in name order, as vinventory properties; a tracked name
                        // with no matching property is ignored.
                        var orderByfields = typeof(vinventory)
                            .GetProperties().Where(w => stockupfieldList.Contains(w.Name)).OrderBy(q => q.Name);

                        // 创建备货明细
                        foreach (var invData in invs2)
                        {
                            var inv = invData.Inv;
                            var allocQty = CommonMethod.GetDecValue(inv.AVAILABLE_QTY);

                            IFlagStockupCreateDeviceTaskFlag.SetInv(inv);

                            // Most fields come from the order line, but SKU_ID and PACK_ID come
                            // from skuId and packId, so records for a replacement SKU carry the
                            // replacement.
                            shipping_stockup_detail stockupModel = new shipping_stockup_detail();
                            stockupModel.OWNER_ID = shippingDetailmodel.OWNER_ID;
                            stockupModel.SKU_OWNER_ID = shippingDetailmodel.SKU_OWNER_ID;
                            stockupModel.SKU_ID = skuId;
                            stockupModel.SKU_NAME = shippingDetailmodel.SKU_NAME;
                            stockupModel.WH_ID = shipOrderMdl.WH_ID;
                            stockupModel.SHIPPING_ORDER_ID = shippingDetailmodel.SHIPPING_ORDER_ID;
                            stockupModel.ORDER_LINE_ID = shippingDetailmodel.LINE_ID;
                            stockupModel.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            stockupModel.PACK_ID = packId;
                            stockupModel.UOM_ID = shippingDetailmodel.UOM_ID;
                            stockupModel.EA_UOM_ID = shippingDetailmodel.EA_UOM_ID;
                            stockupModel.PACK_QTY = shippingDetailmodel.PACK_QTY;
                            // Defaults to 1 when no replacement info exists.
                            stockupModel.REPLACE_RATIO_QTY = allocationInfo?.ReplaceRatioQty ?? 1;
                            stockupModel.WAVE_ID = shipOrderMdl.WAVE_ID;
                            stockupModel.CUSTOMER_ID = shippinTdradePartner?.CUSTOMER_ID;

                            var stockupQty = invData.AllocatedQty;
                            // A pack override from the allocation result replaces the order line's
                            // PACK_QTY and UOM_ID and sets FCL_LOGO.
                            if (invData.PackDetail != null)
                            {
                                //包装明细，分配平台修改的包装数量
                                stockupModel.PACK_QTY = invData.PackDetail.PACK_QTY;
                                stockupModel.UOM_ID = invData.PackDetail.UOM_ID;

                                // 分配平台修改的整托标识
                                stockupModel.FCL_LOGO = invData.WholeCaseFlag;
                            }

                            stockupModel.STOCKUP_QTY = stockupQty;

                            // Zero or negative allocations are skipped before they use up a line
                            // number.
                            if (stockupModel.STOCKUP_QTY <= 0)
                            {
                                continue;
                            }

                            stockupModel.PICKED_QTY = 0;
                            // LINE_ID is one past the counter, and the counter advances only after
                            // a record is kept.
                            stockupModel.LINE_ID = stockupLineId + 1;
                            // Read after SetInv, so the flag reflects this inventory row.
                            stockupModel.IS_CREATE_DEVICE_TASK = IFlagStockupCreateDeviceTaskFlag.IsCreateDeviceTask() ? "Y" : "N";

                            // Copies each tracked inventory value onto the property of the same
                            // name on the record; names that shipping_stockup_detail lacks are
                            // skipped.
                            foreach (var fielditem in orderByfields)
                            {
                                PropertyInfo currProperty = stockupDetailProperties.FirstOrDefault(f => f.Name == fielditem.Name);
                                if (currProperty != null)
                                {
                                    currProperty.SetValue(stockupModel, fielditem.GetValue(inv, null));
                                }
                            }

                            //备货明细的供应商名称来源于供应商表
                            if (stockupfieldList.Contains(nameof(inv.VENDOR_ID)) && !string.IsNullOrEmpty(stockupModel.VENDOR_ID))
                            {
                                // Only fetched when VENDOR_ID is tracked and a non-empty value was
                                // copied.
                                stockupModel.VENDOR_NAME = _vendorRepository.GetByID(stockupModel.VENDOR_ID)?.VENDOR_NAME;
                            }

                            // Example: with a target of 40 and rows allocated 25 then 15,
                            // allocateQty reaches 0 after the second record and both loops stop.
                            allocateQty = CommonMethod.GetDecReduce(allocateQty, stockupModel.STOCKUP_QTY);

                            AutoFillModelData(stockupModel);

                            returnStatus.Add(stockupModel);

                            // Keeps one entry per combination of LOT, LOC, LPN_ID and CASE_ID; at
                            // this point the LPN compared may still be blanked by the constraint
                            // step.
                            if (!_inventories.Any(n => n.LOT == inv.LOT && n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID))
                            {
                                _inventories.Add(inv);
                            }

                            if (allocateQty <= 0)
                            {
                                break;
                            }

                            stockupLineId++;
                        }
                        // Puts back the LPN IDs blanked by the constraint step before leaving the
                        // batch, including when the target has been met.
                        foreach (var item_tmp in tmpInvLpns)
                        {
                            item_tmp.Key.LPN_ID = item_tmp.Value;
                        }
                        //已经分配完成，不需要找后续库存
                        if (allocateQty <= 0)
                        {
                            break;
                        }
                    }

                    // 生成EA单位的汇总数据

                    returnStatus = GenerateUomEASumData(returnStatus, stockupfieldList.ToArray());
                    // With isAllowStockupEmpty set, the checks below are skipped entirely, so an
                    // empty result, or a shortfall under isMustAllStockuped, is returned without
                    // error.
                    if (!isAllowStockupEmpty)
                    {
                        if (returnStatus.Count == 0)
                        {
                            dicLogBusinessList[busID].Add(C.R("Outbound_000203"));
                            throw new BusinessException(C.R("Outbound_000203"));
                        }

                        // A shortfall is any allocateQty left after all batches; with
                        // isMustAllStockuped it fails the whole line instead of returning partial
                        // records.
                        if (isMustAllStockuped && allocateQty > 0)
                        {
                            dicLogBusinessList[busID].Add(("库存不足,不能全部备货"));
                            throw new BusinessException(string.Format(C.R("{0},{1}库存不足,不能全部备货"), item.SHIPPING_ORDER_ID, item.SKU_ID));
                        }

                        dicLogBusinessList[busID].Add(C.R("Outbound_000204"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the BusinessExceptions raised above, is logged, added
                // to the business log with a prefix and rethrown as a new BusinessException that
                // carries only the message, so errors already logged appear again.
                LogEx.LogError(ex);
                dicLogBusinessList[busID].Add(C.R("Outbound_000186") + ex.Message);
                throw new BusinessException(ex.Message);
            }
            // Empty when the allocation result was not usable; otherwise these are the records
            // produced by GenerateUomEASumData.
            return returnStatus;
        }
    }
}
