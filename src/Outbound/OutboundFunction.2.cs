/*
 * Allocates stock to a single shipping order line and records the result as shipping_pick_detail
 * rows. ExecuteAllocateInfo checks the order and the line, works out the quantity still open, and
 * settles on an allocation rule. Then, for each SKU entry from the substitute calculation, it asks
 * a provider for batches of inventory and turns each chosen inventory record into a pick row. Each
 * row is inserted, posted through the inventory stored procedure and added to the line's
 * ALLOCATED_QTY. ALLOCATE_CONTROL and tolerance checks can undo a row, close the line early or
 * stop all loops. Batches may also trigger replenishment, and one SQL update at the end writes the
 * line back.
 */
using SCM.WMS7.DTO;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConvertEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.MsgGauge;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Request;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Request.Outbound;
using SCM.WMS7.DTO.Request.Setting;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.Setting.AllocateRule;
using SCM.WMS7.DTO.Query.Setting.AllocateRule.Context;
using SCM.WMS7.DTO.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.AllocateRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Setting.ReplenishmentRule;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inv.InvProvide;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;
using C = Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 分配信息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="dicLogBusinessList"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="dataBaseType"></param>
        /// <param name="outAllocateDatas"></param>
        public void ExecuteAllocateInfo(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, Dictionary<string, List<string>> dicLogBusinessList,
             shipping_order_detail item, string userID, string dataBaseType, out List<shipping_pick_detail> outAllocateDatas, 
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null, decimal nowAllocateQty = 0, v_shipping_detail_list detailViewData = null)
        {
            // Used only as PACK_QTY of the EA pack detail built for a substitute SKU that has no
            // level "1" pack detail.
            int txt = 1;
            // Stays empty unless at least one pick row or stop placeholder was produced; it is
            // assigned the collected list only at the end.
            outAllocateDatas = new List<shipping_pick_detail>();
            // Holds the message that is both written to the line's log list and thrown, so the log
            // and the exception text match.
            string errInfo = string.Empty;
            // Every repository and service here is resolved from the unity context on each call,
            // not held in fields, so each call works with whatever instances that context hands
            // out.
            CrudRepository<wave> waveRepository = unity.Resolve<CrudRepository<wave>>();
            var wMSCrudRepository = unity.Resolve<WMSCrudRepository>();
            CrudRepository<shipping_order> shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<allocate_rule> allocateRuleRepository = unity.Resolve<CrudRepository<allocate_rule>>();
            CrudRepository<v_shipping_list> vShippingRepository = unity.Resolve<CrudRepository<v_shipping_list>>();
            CrudRepository<v_shipping_detail_list> vShippingDetailRepository = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            CrudRepository<sku> skuRepository = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<owner> ownerRepository = unity.Resolve<CrudRepository<owner>>();
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundRepository = unity.Resolve<OutboundFunction>();
            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            InvTransRecord invTransRepository = unity.Resolve<InvTransRecord>();
            ISkuReplaceService skuReplaceService = unity.Resolve<ISkuReplaceService>();
            AllocateInvProcessor allocateInvProcessor = unity.Resolve<AllocateInvProcessor>();
            CacheShippingOrderRelatedData cacheShippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // Key for this line in dicLogBusinessList and later its TRANSACTION_ID, e.g. order
            // "SO1" line "3" gives "SO1-3".
            string uid = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID;
            shipping_order_detail shippingDetailmodel = null;
            // Running total of pickWays for rows this call keeps, in order-line units; each
            // rejection path subtracts the row's pickWays again, and the total is passed to
            // AllocateUpdateShippingDetail.
            decimal allocatedQty = 0;
            // Set by CheckOrderExceedDeliver, replaced for control "40", and recomputed for
            // controls "40" and "20" near the end; it is the third argument of the final SQL
            // update.
            decimal outsideOrderQty = 0;
            try
            {
                // Dictionary.Add throws if this uid is already present, so the same dictionary
                // cannot be used twice for one line; the catch block then appends to the existing
                // entry.
                dicLogBusinessList.Add(uid, new List<string>());
                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-获取订单"));
                // The order header is read fresh from the repository; a missing order ends the
                // call before any line data is touched.
                var shippingOrdermodel = shippingOrderRepository.GetByID(item.SHIPPING_ORDER_ID);
                if (shippingOrdermodel == null)
                {
                    throw new BusinessException(C.R("Outbound_000157"));
                }

                // Cancelled and Closed orders are refused with the order id in the message.
                if (shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                {
                    throw new BusinessException((C.R("订单" + shippingOrdermodel.SHIPPING_ORDER_ID + "状态变为取消或者关闭,请检查!")));
                }

                // A further status check on the header runs before the detail is read, so a
                // refused status costs no detail lookup.
                CheckReplaceStatus(shippingOrdermodel.ORDER_STATUS_SC);

                // 获取明细实体
                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-获取订单明细"));
                // Quantities come from the stored detail, not from item, so the open quantity
                // below reflects what is persisted.
                shippingDetailmodel = shippingOrderDetailRepository.GetByID(item.SHIPPING_ORDER_ID, item.LINE_ID);
                dicLogBusinessList[uid].Add((C.R("Outbound_000158") + shippingDetailmodel.SKU_ID));
                // A line with WARNING_STATUS 30 is refused, and the message carries its LINE_ID.
                if (shippingDetailmodel.WARNING_STATUS == 30)
                {
                    throw new BusinessException(String.Format(C.R("Outbound_000159"), shippingDetailmodel.LINE_ID));
                }
                dicLogBusinessList[uid].Add(C.R("Outbound_000161"));

                //当已经分配的量大于等于订单的量直接跳过
                decimal startAllocatedQty = 0;
                // For wave orders (IS_WAVE "Y" with a WAVE_ID) the PICKED_QTY of this line's wave
                // pick task rows that are still New and have no PICK_ID counts as already taken;
                // an empty sum becomes 0.
                if (!string.IsNullOrEmpty(shippingOrdermodel.IS_WAVE) && !string.IsNullOrEmpty(shippingOrdermodel.WAVE_ID) && shippingOrdermodel.IS_WAVE == "Y")
                {
                    startAllocatedQty = crudRepositoryBase.GetQueryableByQuery<wave_pick_task_detail>(n =>
                            n.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID
                            && n.ORDER_LINE_ID == shippingDetailmodel.LINE_ID
                            && n.PICK_STATUS == OrderStatus.New
                            && string.IsNullOrEmpty(n.PICK_ID))
                        .Sum(n => n.PICKED_QTY) ?? 0;
                }

                // Open quantity is ORDER - ALLOCATED - PICKED - SHIPPED - wave quantity, e.g.
                // 10-4-3-0-3 = 0, which throws. If any nullable quantity is null the lifted result
                // is null, the comparison is false and the line passes.
                if ((((shippingDetailmodel.ORDER_QTY - shippingDetailmodel.ALLOCATED_QTY) - shippingDetailmodel.PICKED_QTY) - shippingDetailmodel.SHIPPED_QTY)
                    - startAllocatedQty <= 0)
                {
                    errInfo = C.R("Outbound_000162");
                    dicLogBusinessList[uid].Add(errInfo);
                    throw new BusinessException(errInfo);
                }

                // The view row supplies lot attributes and the rule id; a caller-supplied
                // detailViewData replaces the queried row.
                var vShippingDetail =
                    vShippingDetailRepository.GetByQuery(
                        q =>
                        q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID &&
                        q.LINE_ID == shippingDetailmodel.LINE_ID).FirstOrDefault();
                if (detailViewData != null)
                {
                    vShippingDetail = detailViewData;
                }
               
                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-验证分配规则"));
                // SKU lookup uses SKU_OWNER_ID and falls back to OWNER_ID when it is null; the
                // same fallback is repeated for substitute rules and replenishment.
                var skuModel = skuRepository.GetByID(item.SKU_OWNER_ID == null ? item.OWNER_ID : item.SKU_OWNER_ID, item.SKU_ID);
                // Rule resolution order is: the view row's rule, then the SKU's sku_rule, then the
                // owner's rule, else the line fails. The chosen id is written onto the in-memory
                // view row that is later passed to allocation and the cache.
                if (string.IsNullOrEmpty(vShippingDetail.ALLOCATE_RULE_ID))
                {
                    if (skuModel != null && skuModel.sku_rule != null && !string.IsNullOrEmpty(skuModel.sku_rule.ALLOCATE_RULE_ID))
                    {
                        vShippingDetail.ALLOCATE_RULE_ID = skuModel.sku_rule.ALLOCATE_RULE_ID;
                        dicLogBusinessList[uid].Add(C.R("Outbound_000163") + skuModel.sku_rule.ALLOCATE_RULE_ID);
                    }
                    else
                    {
                        var owerTemp = ownerRepository.GetByID(item.OWNER_ID);

                        if (owerTemp != null && !string.IsNullOrEmpty(owerTemp.ALLOCATE_RULE_ID))
                        {
                            vShippingDetail.ALLOCATE_RULE_ID = owerTemp.ALLOCATE_RULE_ID;
                            dicLogBusinessList[uid].Add(C.R("Outbound_000164") + owerTemp.ALLOCATE_RULE_ID);
                        }
                        else
                        {
                            errInfo = C.R("Outbound_000165");
                            dicLogBusinessList[uid].Add(errInfo);
                            throw new BusinessException(errInfo);
                        }
                    }
                }
                else
                {
                    dicLogBusinessList[uid].Add(C.R("Outbound_000166") + vShippingDetail.ALLOCATE_RULE_ID);
                }

                bool isVerifyInv = true;// 系统配置 "SYS-10054" 是否验证库存
                // Setting SYS-10054 is read per owner; only the exact value "N" turns verification
                // off, and a missing setting leaves it on.
                var verifyInvSetting = CacheMethod.GetSetting("SYS-10054", shippingDetailmodel.OWNER_ID, unity);
                if (verifyInvSetting != null && verifyInvSetting.VALUE == "N")
                {
                    isVerifyInv = false;
                }

                bool isOverPick = false;//是否允许超拣
                // Setting SYS-10159 is read per owner; only the exact value "Y" enables
                // isOverPick, which skips both the allocation-control and the tolerance checks for
                // every row.
                var isOverPickSetting = CacheMethod.GetSetting("SYS-10159", shippingDetailmodel.OWNER_ID, unity);
                if (isOverPickSetting != null && isOverPickSetting.VALUE == "Y")
                {
                    isOverPick = true;
                }

                // Collects every inserted pick row across all SKU entries and batches. It may
                // instead receive one empty shipping_pick_detail as a placeholder when a stop
                // happens before any row, so the emptiness check below does not throw.
                var allocateDatas = new List<shipping_pick_detail>();

                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-获取v_shipping_list"));
                // Order-level view row used for the cache registration and, if SYS-10067 is on,
                // for the warehouse id in the event log.
                var vShippingList =
                    vShippingRepository.GetByQuery(
                        q => q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID, true, false).FirstOrDefault();


                // Starting open quantity uses the same five terms as the check above. It is
                // lowered by each kept row's pickWays and raised back when a row is undone; zero
                // ends the loops.
                var nowOrderQty = CommonMethod.GetDecReduce(
                        shippingDetailmodel.ORDER_QTY,
                        shippingDetailmodel.ALLOCATED_QTY,
                        shippingDetailmodel.PICKED_QTY,
                        shippingDetailmodel.SHIPPED_QTY,
                        startAllocatedQty);

                // A positive nowAllocateQty only caps the open quantity: open 10 with request 4
                // gives 4, while request 12 leaves 10. Zeroing the parameter affects only this
                // call.
                if (nowAllocateQty > 0 && nowAllocateQty < nowOrderQty)
                {
                    nowOrderQty = nowAllocateQty;
                    nowAllocateQty = 0;
                }

                //新的引流文件模式，需要对现订单数量作出促使性的修改方可继续流程
                if (orderGenerateData != null)
                {
                    // When the instance's orderGenerateData is set, it may replace the open
                    // quantity for this item before any inventory is sought.
                    nowOrderQty = orderGenerateData.GetProcessQty(item, nowOrderQty);
                }

                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-波次分配"));
                //波次分配
                string waveTempId = string.Empty;
                //波次
                if (!string.IsNullOrEmpty(shippingOrdermodel.IS_WAVE) && !string.IsNullOrEmpty(shippingOrdermodel.WAVE_ID) && shippingOrdermodel.IS_WAVE == "Y")
                {
                    // The wave template id stays empty for non-wave orders or a missing wave; it
                    // feeds both the allocation query and the replenishment template lookup.
                    wave wavemodels = waveRepository.GetByID(shippingOrdermodel.WAVE_ID);
                    if (wavemodels != null)
                    {
                        waveTempId = wavemodels.WAVE_TEMPLATE_ID;
                    }
                }


                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-分配公共获取查询库存SQL"));
                // Each entry carries SkuId, PackId, PackDetails, SkuName and ReplaceRatioQty. An
                // entry whose SkuId differs from the line's SKU is handled below as a substitute
                // with its own rule and packs.
                var skuReplaceRatioQtyList = skuReplaceService.CalcAllSkuReplaceRatioQty(shippingOrdermodel, shippingDetailmodel, 
                    nowOrderQty, Mapper.Map<v_shipping_detail_list, LotAttributeDTO>(vShippingDetail));

                // Becomes true once any row is created while more than one SKU entry exists; from
                // then on the replenishment step is skipped for all later batches.
                var isMoreSkuAllocate = false;
                foreach (var skuReplaceRatioQty in skuReplaceRatioQtyList)
                {
                    // The instance's AssignAllocateRuleId overrides the line's rule for the
                    // ordered SKU only; a substitute SKU takes the rule from its own sku_rule
                    // below regardless.
                    string currentAllocateRuleId = vShippingDetail.ALLOCATE_RULE_ID;

                    if (!string.IsNullOrEmpty(AssignAllocateRuleId))
                    {
                        currentAllocateRuleId = AssignAllocateRuleId;
                    }
                    // The instance's rotationRuleId is handed to the common method before the
                    // allocation query, and again to the provider builder.
                    outboundCommonMethod.SetAssignRotationRule(rotationRuleId);
                    var packId = shippingDetailmodel.PACK_ID;

                    // For a substitute SKU, both the allocation rule and the pack id come from
                    // that SKU rather than from the line.
                    if (skuReplaceRatioQty.SkuId != shippingDetailmodel.SKU_ID)
                    {
                        currentAllocateRuleId = crudRepositoryBase.GetByID<sku_rule>(item.SKU_OWNER_ID == null?item.OWNER_ID:item.SKU_OWNER_ID,
                            skuReplaceRatioQty.SkuId).ALLOCATE_RULE_ID;
                        packId = skuReplaceRatioQty.PackId;
                    }

               
                    // Set when the line needs no more stock: open quantity reached zero, or a
                    // tolerance or over-allocation check closed the line. It breaks the row loop,
                    // the batch loop and the SKU loop in turn.
                    bool isZeroInv = false;

                    // The lot template always comes from the line's own SKU record, also for
                    // substitute entries.
                    outboundCommonMethod.SetLotTemplateId(skuModel.LOT_TEMPLATE_ID);
                    outboundCommonMethod.SetAssignRotationRule(rotationRuleId);
                    // The result is cast with "as", so any return value that is not a rule-detail
                    // dictionary leaves waves null and this SKU entry is skipped without error.
                    var waves = outboundCommonMethod.PublicAllocateFunc(currentAllocateRuleId, 
                                     vShippingDetail, nowOrderQty, unity, _unitofWork, userID, dicLogBusinessList, 
                                     uid, waveTempId, "Allocate", skuReplaceRatioQty.SkuId) as System.Collections.Generic.Dictionary<allocate_rule_detail, string>;
                    if (waves != null)
                    {
                        //设置订单出库关联数据缓存
                        cacheShippingRelatedData.Register(item.SHIPPING_ORDER_ID);
                        // The order is registered in the shipping-related cache and the header and
                        // line view rows are stored there before the provider is built.
                        cacheShippingRelatedData.SetData(vShippingList: vShippingList, shippingOrderDetailViews: new List<v_shipping_detail_list>() { vShippingDetail });

                        // The provider is built from the persisted detail, the rule lines with
                        // rotation, pack and open quantity, this service, the substitute entry,
                        // the common method, this line's log list and the instance's
                        // reuse-inventory setting.
                        var allocateInvPRovideter = unity.Resolve<IShippingOrderDetailAllocateInvProvideFactory>()
                            .Init(shippingDetailmodel).SetAllocateInfoList(waves, rotationRuleId, packId, nowOrderQty)
                            .SetOutboundFunctionService(this).SetSkuReplaceInfo(skuReplaceRatioQty)
                            .SetOutboundCommonMethod(outboundCommonMethod).SetLogList(dicLogBusinessList[uid])
                            .SetShippingDetailAllocateReUseInv(shippingDetailAllocateReUseInv)
                            .Build();

                        // Reset for each SKU entry; it gathers distinct inventory records (LOT,
                        // LOC, LPN_ID, CASE_ID) that received a pick row in this entry.
                        _inventories = new List<vinventory>();

                        LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-循环分配信息"));
                        // Each iteration is one batch of inventory records, and the provider's
                        // Rule is read per batch for the pack level, the replenishment template
                        // and the tolerance.
                        foreach (var inventories in allocateInvPRovideter.GetInvs())
                        {
                            //get wave template id
                            string replenishmentTemplateId = GetReplenishmentTemplateId(crudRepositoryBase, waveTempId, allocateInvPRovideter.Rule);

                            pack_detail packDetail = null;
                            pack_detail eaPackDetail = null;

                            // Pack level defaults to "1" when there is no current rule or it has
                            // no PACKAGE_LEVEL_SC.
                            string packLevel = allocateInvPRovideter.Rule?.PACKAGE_LEVEL_SC ?? "1";

                            if (skuReplaceRatioQty.SkuId != shippingDetailmodel.SKU_ID)
                            {
                                eaPackDetail = skuReplaceRatioQty.PackDetails.FirstOrDefault(n => n.PACK_LEVEL == "1");

                                if (eaPackDetail == null)
                                {
                                    eaPackDetail = new pack_detail()
                                    {
                                        PACK_ID = skuReplaceRatioQty.PackId,
                                        PACK_LEVEL = "1",
                                        PACK_QTY = txt,
                                        UOM_ID = "EA"
                                    };
                                }

                                // The rule's level is used only if it has a positive PACK_QTY:
                                // with level "2" and PACK_QTY 12 that detail is used, otherwise
                                // the EA detail is used.
                                packDetail = skuReplaceRatioQty.PackDetails.FirstOrDefault(n => n.PACK_LEVEL == packLevel && n.PACK_QTY > 0);

                                if (packDetail == null)
                                {
                                    packDetail = eaPackDetail;
                                }
                            }
                            else
                            {
                                // For the ordered SKU, the pack detail comes from the cache by the
                                // line's PACK_ID. eaPackDetail stays null here but is read only in
                                // substitute branches.
                                packDetail = CacheMethod.GetPackDetail(shippingDetailmodel.PACK_ID, packLevel, unity);
                            }

                            // The batch is filtered and then quantity-adjusted by UpdateInvQty
                            // before GetAllocateInvDatas picks quantities, so both steps affect
                            // what can be allocated.
                            FilterAllocatedInvsForMoreAllocateRule(inventories);

                            // Sequence numbers restart at 1 for each batch and rise only for rows
                            // that are inserted.
                            var nowSeqNum = 1M;
                            dicLogBusinessList[uid].Add( C.R("Outbound_000169") + nowOrderQty);
                            dicLogBusinessList[uid].Add(C.R("Outbound_000170") + inventories.Count + C.R("Outbound_000171"));

                            //取得订单可被分配的量
                            //从订单中减去已被分配的、已被捡货的量
                            
                            UpdateInvQty(shippingDetailmodel, inventories, dicLogBusinessList, uid, unity);

                            dicLogBusinessList[uid].Add( C.R("Outbound_000172") + shippingDetailmodel.ALLOCATE_CONTROL);
                            LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-库存分配量计算"));
                            // Yields per inventory record the quantity to take (AllocatedQty), an
                            // optional PackDetail with WholeCaseFlag, and the rule line that
                            // selected it.
                            var allocateInvList = allocateInvPRovideter.GetAllocateInvDatas(inventories);
                            // Total available in this batch, lowered by each record's available
                            // quantity as it is visited, kept or not. For records with 5 and 3 it
                            // goes 8, 3, 0; reaching 0 triggers the control "40" and "30" final
                            // checks.
                            var canUseInvQty = allocateInvList.Sum(s => s.Inv.AVAILABLE_QTY);

                            var tmpShippingDetailModels = new List<shipping_pick_detail>();
                            LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-循环增加分配信息"));
                            foreach (var allocateInv in allocateInvList)
                            {
                                var inve = allocateInv.Inv;

                                // Available quantity of this record, with null read through
                                // GetDecValue; used for the cap and for canUseInvQty.
                                var totalQty = CommonMethod.GetDecValue(inve.AVAILABLE_QTY);

                                // Location keys (lot, loc, key lot, LPN, case) are copied from the
                                // inventory record so the stored procedure and pick can find the
                                // stock. The substitute's name is used when it has one.
                                shipping_pick_detail newOrderDetailModel = new shipping_pick_detail()
                                {

                                    OWNER_ID = inve.OWNER_ID,
                                    SKU_OWNER_ID = inve.SKU_OWNER_ID,
                                    SKU_ID = inve.SKU_ID,
                                    LOT = inve.LOT,
                                    LOC = inve.LOC,
                                    KEY_LOT = inve.KEY_LOT,
                                    LPN_ID = inve.LPN_ID,
                                    CASE_ID = inve.CASE_ID,
                                    ORDER_STATUS_SC = OrderStatus.New,
                                    WH_ID = shippingOrdermodel.WH_ID,
                                    SHIPPING_ORDER_ID = shippingDetailmodel.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = shippingDetailmodel.LINE_ID,
                                    SKU_NAME = skuReplaceRatioQty.SkuName == null ? shippingDetailmodel.SKU_NAME : skuReplaceRatioQty.SkuName
                                };


                                // A substitute takes pack, UOM and EA UOM from its own pack
                                // details. The ordered SKU prefers the line's values and falls
                                // back to the cached pack detail only for empty or non-positive
                                // ones.
                                if (skuReplaceRatioQty.SkuId != shippingDetailmodel.SKU_ID)
                                {
                                    newOrderDetailModel.PACK_ID = packId;
                                    newOrderDetailModel.PACK_QTY = packDetail.PACK_QTY ?? 0;
                                    newOrderDetailModel.UOM_ID = packDetail.UOM_ID;
                                    newOrderDetailModel.EA_UOM_ID = eaPackDetail.UOM_ID;
                                }
                                else
                                {
                                    newOrderDetailModel.PACK_ID = (shippingDetailmodel != null && !string.IsNullOrEmpty(shippingDetailmodel.PACK_ID)) ?
                                        shippingDetailmodel.PACK_ID : packDetail.PACK_ID;
                                    newOrderDetailModel.PACK_QTY = (shippingDetailmodel != null && CommonMethod.GetDecValue(shippingDetailmodel.PACK_QTY) > 0) ?
                                                                               shippingDetailmodel.PACK_QTY : packDetail.PACK_QTY;
                                    newOrderDetailModel.UOM_ID = (shippingDetailmodel != null && !string.IsNullOrEmpty(shippingDetailmodel.UOM_ID)) ?
                                        shippingDetailmodel.UOM_ID : packDetail.UOM_ID;
                                    newOrderDetailModel.EA_UOM_ID = (shippingDetailmodel != null && !string.IsNullOrEmpty(shippingDetailmodel.EA_UOM_ID)) ?
                                        shippingDetailmodel.EA_UOM_ID : packDetail.UOM_ID;
                                }
                                newOrderDetailModel.PICKED_QTY = 0;
                                newOrderDetailModel.REVIEWED_QTY = 0;
                                newOrderDetailModel.SHIPPED_QTY = 0;
                                // Quantity the provider chose for this record, before the cap to
                                // available stock.
                                decimal theAllQty = allocateInv.AllocatedQty;

                                // A provider pack detail overrides PACK_QTY and UOM_ID and sets
                                // FCL_LOGO from WholeCaseFlag.
                                if (allocateInv.PackDetail != null)
                                {
                                    newOrderDetailModel.PACK_QTY = allocateInv.PackDetail.PACK_QTY;
                                    newOrderDetailModel.UOM_ID = allocateInv.PackDetail.UOM_ID;
                                    newOrderDetailModel.FCL_LOGO = allocateInv.WholeCaseFlag;
                                }

                                // Lowered before any check, so a row later dropped still uses up
                                // its share of the batch total.
                                canUseInvQty -= totalQty;

                                newOrderDetailModel.ALLOCATED_QTY =
                                    theAllQty;

                                // The substitute ratio is stored on the row before pickWays reads
                                // it back through GetReplaceRatioQty.
                                newOrderDetailModel.REPLACE_RATIO_QTY = skuReplaceRatioQty.ReplaceRatioQty;

                                // The chosen quantity is capped to available stock only when
                                // available is positive: 10 chosen with 6 available gives 6, while
                                // available 0 leaves 10.
                                if (newOrderDetailModel.ALLOCATED_QTY > Convert.ToDecimal(totalQty) &&
                                    Convert.ToDecimal(totalQty) > 0)
                                {
                                    newOrderDetailModel.ALLOCATED_QTY = Convert.ToDecimal(totalQty);
                                    dicLogBusinessList[uid].Add(C.R("Outbound_000175"));
                                }
                                // Converts the row quantity into order-line units, e.g. 6 with
                                // ratio 2 gives 12. The 12 is taken from nowOrderQty at once and
                                // given back if the row is rejected.
                                var pickWays = (newOrderDetailModel.ALLOCATED_QTY ?? 0) * newOrderDetailModel.GetReplaceRatioQty();
                                nowOrderQty = CommonMethod.GetDecReduce(nowOrderQty, pickWays);
                                newOrderDetailModel.EDI_SYNC_FLG = "N";//hardcode标记EDI同步状态
                                newOrderDetailModel.SEQ_NO = nowSeqNum;
                                // Target location comes from GetPickToLoc for the source LOC;
                                // target case and LPN keep the source values.
                                newOrderDetailModel.TO_LOC = outboundCommonMethod.GetPickToLoc(newOrderDetailModel.LOC, unity, false);
                                newOrderDetailModel.TO_CASE_ID = newOrderDetailModel.CASE_ID;
                                newOrderDetailModel.TO_LPN_ID = newOrderDetailModel.LPN_ID;
                                // The rule id stored is item's ALLOCATE_RULE_ID, not
                                // currentAllocateRuleId, while the rule line id comes from the
                                // provider's rule.
                                newOrderDetailModel.ALLOCATE_RULE_ID = item.ALLOCATE_RULE_ID;
                                newOrderDetailModel.ALLOCATE_RULE_LINE_ID = allocateInv.Rule.LINE_ID;
                                newOrderDetailModel.PICK_ID = nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                                newOrderDetailModel.IS_CREATE_DEVICE_TASK = allocateInv.Rule.IS_GENERATE_DEVICE_TASK;

                                AutoFillModelData(newOrderDetailModel);

                                // Counted before the checks; each path below that drops the row
                                // subtracts pickWays again so the total passed to the SQL update
                                // matches kept rows.
                                allocatedQty += pickWays;//订单已经分配数量
                                // Null fields on the row are normalised before the checks and the
                                // insert.
                                CommonMethod.ConvertNULL(newOrderDetailModel);

                                //分配错误处理，小批量模式
                                //多品规支持，此两个控制属性无法判定，暂时涉及缺零量逻辑影响
                                if (shippingDetailmodel.ALLOCATE_CONTROL != "40" && //如果只可整包括缺量分配则也跳过判断
                                    shippingDetailmodel.ALLOCATE_CONTROL != "30" &&
                                    !isOverPick)
                                {
                                    // Reached only for controls other than "40" and "30" with
                                    // over-pick off. With verification on, tolerance applies; with
                                    // it off, only control "10" overflow is handled, in the
                                    // else-if.
                                    if (isVerifyInv)
                                    {
                                        // Tolerance applies only when the rule's ALLOCATE_DIFF_QTY
                                        // is positive and below the line's ORDER_QTY.
                                        if (CommonMethod.GetDecValue(allocateInv.Rule.ALLOCATE_DIFF_QTY) > 0 && CommonMethod.GetDecValue(allocateInv.Rule.ALLOCATE_DIFF_QTY) < shippingDetailmodel.ORDER_QTY)
                                        {
                                            try
                                            {
                                                // Checked against ALLOCATED_QTY before this row is
                                                // added. Any exception from the check drops this row
                                                // (quantities restored) and moves on to the next
                                                // record.
                                                if (shippingDetailmodel.ALLOCATE_CONTROL == "10")
                                                {
                                                    CommonMethod.CheckAllocateControl(
                                                        shippingDetailmodel.ALLOCATE_CONTROL, shippingDetailmodel.ALLOCATED_QTY ?? 0,
                                                        shippingDetailmodel.ORDER_QTY ?? 0);
                                                }
                                            }
                                            catch
                                            {
                                                // Restores the open quantity and the running total,
                                                // so the dropped row leaves no trace before
                                                // continue.
                                                nowOrderQty = CommonMethod.GetDecPlus(nowOrderQty, pickWays);
                                                allocatedQty = CommonMethod.GetDecReduce(allocatedQty, pickWays);
                                                continue;
                                            }
                                            // remainQty uses ORIGINAL_QTY and the line's
                                            // ALLOCATED_QTY without this row. Original 100 and
                                            // allocated 99 give 1; tolerance 2 covers it.
                                            var diffQty = CommonMethod.GetDecValue(allocateInv.Rule.ALLOCATE_DIFF_QTY);
                                            var remainQty = CommonMethod.GetDecReduce(shippingDetailmodel.ORIGINAL_QTY - shippingDetailmodel.ALLOCATED_QTY - shippingDetailmodel.PICKED_QTY - shippingDetailmodel.SHIPPED_QTY);
                                            var absRemainQty = Math.Abs(remainQty);
                                            // Control "10" closes whenever the tolerance covers
                                            // |remain|. Other controls also need remain <= 0, so
                                            // original 100 and allocated 99 with tolerance 2
                                            // closes only under "10".
                                            if (diffQty > 0 && (diffQty >= absRemainQty) && (shippingDetailmodel.ALLOCATE_CONTROL != "10" ? (remainQty <= 0) : true))
                                            {
                                                dicLogBusinessList[uid].Add(string.Format(C.R("Outbound_000176"), diffQty, allocateInv.Rule.ALLOCATE_DIFF_QTY));

                                                //手动分配预览会带入类别属性，在改状态情况下产生异常
                                                var remainOrder = CommonMethod.GetDecReduce(shippingDetailmodel.ORDER_QTY - shippingDetailmodel.ALLOCATED_QTY);

                                                // The line is closed at what it already has:
                                                // ORDER_QTY becomes allocated + picked + shipped and
                                                // the status Allocated. The header total drops by
                                                // the gap, e.g. order 100 and allocated 99 take 1
                                                // off.
                                                shippingDetailmodel.ORDER_QTY = shippingDetailmodel.ALLOCATED_QTY + shippingDetailmodel.PICKED_QTY + shippingDetailmodel.SHIPPED_QTY;
                                                shippingDetailmodel.ORDER_STATUS_SC = OrderStatus.Allocated;

                                                shippingOrdermodel.TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ORDER_QTY - remainOrder;
                                                // Header remaining from the TOTAL_ fields; when the
                                                // tolerance also covers it, the header's
                                                // TOTAL_ORDER_QTY is set to TOTAL_ALLOCATED_QTY and
                                                // it is marked Allocated.
                                                var tmpQty = shippingOrdermodel.TOTAL_ORIGINAL_QTY -
                                                             shippingOrdermodel.TOTAL_ALLOCATED_QTY -
                                                             shippingOrdermodel.TOTAL_PICKED_QTY -
                                                             shippingOrdermodel.TOTAL_SHIPPED_QTY;
                                                if (diffQty >= tmpQty)
                                                {
                                                    shippingOrdermodel.TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ALLOCATED_QTY;
                                                    shippingOrdermodel.ORDER_STATUS_SC = OrderStatus.Allocated;
                                                }

                                                // This row is dropped, not inserted: its pickWays
                                                // leaves the running total, open quantity becomes
                                                // zero and allocation stops for the line.
                                                allocatedQty = CommonMethod.GetDecReduce(allocatedQty, pickWays);
                                                nowOrderQty = 0;
                                                dicLogBusinessList[uid].Add(C.R("Outbound_000182"));
                                                isZeroInv = true;
                                                // A placeholder keeps the final empty check from
                                                // failing when the line was closed before any row
                                                // was created.
                                                if (allocateDatas.Count == 0)
                                                {
                                                    allocateDatas.Add(new shipping_pick_detail());
                                                }
                                                break;
                                            }
                                        }
                                    }
                                    else if (shippingDetailmodel.ALLOCATE_CONTROL == "10" &&
                                             CommonMethod.GetDecReduce(
                                                 CommonMethod.GetDecPlus(shippingDetailmodel.ALLOCATED_QTY, (decimal)
                                                     pickWays), shippingDetailmodel.ORDER_QTY) >
                                             0)
                                    {
                                        // Verification off, control "10" and this row pushing
                                        // allocated above ORDER_QTY: e.g. order 10, allocated 8
                                        // and pickWays 5 give 3 over, so ORDER_QTY is cut to 8
                                        // plus picked and shipped.
                                        dicLogBusinessList[uid].Add(C.R("Outbound_000177"));//"设置为允许超发,计算验证超发并修正分配量"
                                        shippingDetailmodel.ORDER_QTY =
                                            CommonMethod.GetDecPlus(shippingDetailmodel.ALLOCATED_QTY,
                                                shippingDetailmodel.PICKED_QTY, shippingDetailmodel.SHIPPED_QTY);
                                        // If nothing was allocated, picked or shipped the cut
                                        // would leave the line empty, so the call fails with the
                                        // line id.
                                        if (shippingDetailmodel.ORDER_QTY <= 0)
                                        {
                                            throw new BusinessException(C.R(
                                                $"行号[{shippingDetailmodel.LINE_ID}]分配控制[不可超发],实际分配分配量大于订单量,请检查!"));
                                        }


                                        // The over-allocating row is dropped and the line stops,
                                        // as in the tolerance branch.
                                        allocatedQty = CommonMethod.GetDecReduce(allocatedQty, pickWays);
                                        nowOrderQty = 0;
                                        dicLogBusinessList[uid].Add(C.R("Outbound_000182"));
                                        isZeroInv = true;
                                        if (allocateDatas.Count == 0)
                                        {
                                            allocateDatas.Add(new shipping_pick_detail());
                                        }
                                        break;
                                    }
                                }


                                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-更新订单明细"));

                                // The row is now committed to the line's ALLOCATED_QTY; checks
                                // below that reject it must subtract pickWays again.
                                shippingDetailmodel.ALLOCATED_QTY =
                                             CommonMethod.GetDecPlus(shippingDetailmodel.ALLOCATED_QTY, pickWays);

                                dicLogBusinessList[uid].Add(string.Format(
                                    C.R("Outbound_000178"),
                                    newOrderDetailModel.LOT,
                                    newOrderDetailModel.LOC,
                                    newOrderDetailModel.LPN_ID,
                                    newOrderDetailModel.CASE_ID,
                                    totalQty,
                                    newOrderDetailModel.ALLOCATED_QTY));


                                //执行校验订单分配批数+上架批数+下架批数<=订单数量
                                var exceedVolume = outboundCommonMethod.CheckOrderExceedDeliver(unity, shippingDetailmodel.OWNER_ID,
                                    CommonMethod.GetDecValue(shippingDetailmodel.ORDER_QTY),
                                    CommonMethod.GetDecPlus(shippingDetailmodel.ALLOCATED_QTY, shippingDetailmodel.PICKED_QTY,
                                        shippingDetailmodel.SHIPPED_QTY, startAllocatedQty), out outsideOrderQty, null, shippingDetailmodel);

                                // CheckOrderExceedDeliver compares ORDER_QTY with allocated +
                                // picked + shipped + wave quantity and also sets outsideOrderQty.
                                // A negative result rejects the row for every control but "40",
                                // and allocation tries the next record.
                                if (shippingDetailmodel.ALLOCATE_CONTROL != "40")
                                {
                                    if (exceedVolume < 0)
                                    {
                                        shippingDetailmodel.ALLOCATED_QTY = CommonMethod.GetDecReduce(shippingDetailmodel.ALLOCATED_QTY, pickWays);
                                        nowOrderQty = CommonMethod.GetDecPlus(nowOrderQty, pickWays);
                                        allocatedQty = CommonMethod.GetDecReduce(allocatedQty, pickWays);
                                        dicLogBusinessList[uid].Add(C.R("Outbound_000179"));
                                        continue;
                                    }
                                }
                                else
                                {
                                    // For control "40" the excess is max(ORDER_QTY, pickWays) -
                                    // ORDER_QTY. Order 10 with pickWays 14 gives 4, and pickWays 6
                                    // gives 0.
                                    outsideOrderQty = ((shippingDetailmodel.ORDER_QTY > pickWays ? shippingDetailmodel.ORDER_QTY : pickWays) - shippingDetailmodel.ORDER_QTY) ?? 0;
                                }

                                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-更新预分配信息"));
                                // Pre-allocation status is updated only after the row's quantity
                                // is on the line.
                                UpdatePreAllocateStatus(shippingDetailmodel, unity);

                                // Final checks run with over-pick off and verification on for
                                // controls other than "40"/"30". Control "40" waits for an
                                // exhausted batch, and "30" for an exhausted batch or no open
                                // quantity.
                                if (!isOverPick && isVerifyInv && ((shippingDetailmodel.ALLOCATE_CONTROL != "40" && shippingDetailmodel.ALLOCATE_CONTROL != "30") ||
                                    (shippingDetailmodel.ALLOCATE_CONTROL == "40" && (canUseInvQty == 0))
                                    || (shippingDetailmodel.ALLOCATE_CONTROL == "30" && (canUseInvQty == 0 || nowOrderQty <= 0))))
                                {
                                    try
                                    {
                                        LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-验证不可超发和足量分配"));
                                        // Checked with the row included. For control "10" a
                                        // failure rejects the row; for other controls the
                                        // exception is swallowed and the tolerance check still
                                        // runs.
                                        CommonMethod.CheckAllocateControl(shippingDetailmodel.ALLOCATE_CONTROL,
                                         shippingDetailmodel.ALLOCATED_QTY ?? 0, shippingDetailmodel.ORDER_QTY ?? 0);
                                    }
                                    catch
                                    {
                                        if (shippingDetailmodel.ALLOCATE_CONTROL == "10")
                                        {
                                            shippingDetailmodel.ALLOCATED_QTY = CommonMethod.GetDecReduce(shippingDetailmodel.ALLOCATED_QTY, pickWays);
                                            nowOrderQty = CommonMethod.GetDecPlus(nowOrderQty, pickWays);
                                            allocatedQty = CommonMethod.GetDecReduce(allocatedQty, pickWays);
                                            continue;
                                        }
                                    }

                                    // Same tolerance as above but with this row already counted,
                                    // so the row is kept. Controls "10" and "30" close on the
                                    // tolerance alone; others also need remain <= 0.
                                    var diffQty = CommonMethod.GetDecValue(allocateInv.Rule.ALLOCATE_DIFF_QTY);
                                    var remainQty = CommonMethod.GetDecReduce(shippingDetailmodel.ORIGINAL_QTY - shippingDetailmodel.ALLOCATED_QTY - shippingDetailmodel.PICKED_QTY - shippingDetailmodel.SHIPPED_QTY);
                                    var absRemainQty = Math.Abs(remainQty);
                                    if (diffQty > 0 && (diffQty >= absRemainQty) && (shippingDetailmodel.ALLOCATE_CONTROL != "10" && shippingDetailmodel.ALLOCATE_CONTROL != "30" ? (remainQty <= 0) : true))
                                    {
                                        var remainOrder = CommonMethod.GetDecReduce(shippingDetailmodel.ORDER_QTY - shippingDetailmodel.ALLOCATED_QTY);
                                        shippingOrderRepository.GetByID(shippingDetailmodel.SHIPPING_ORDER_ID);
                                        // Original 100, allocated 98 and tolerance 5 under control
                                        // "10": remain 2 is covered, ORDER_QTY becomes 98 plus
                                        // picked and shipped, and the line is Allocated.
                                        shippingDetailmodel.ORDER_QTY = shippingDetailmodel.ALLOCATED_QTY + shippingDetailmodel.PICKED_QTY + shippingDetailmodel.SHIPPED_QTY;
                                        shippingDetailmodel.ORDER_STATUS_SC = OrderStatus.Allocated;

                                        // The header total drops by the gap that existed before
                                        // the line was closed.
                                        shippingOrdermodel.TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ORDER_QTY - remainOrder;

                                        // When the tolerance also covers the header's remaining
                                        // quantity, the whole order is marked Allocated at its
                                        // allocated total.
                                        var tmpQty = shippingOrdermodel.TOTAL_ORIGINAL_QTY -
                                            shippingOrdermodel.TOTAL_ALLOCATED_QTY - shippingOrdermodel.TOTAL_PICKED_QTY - shippingOrdermodel.TOTAL_SHIPPED_QTY;
                                        if (diffQty >= tmpQty)
                                        {
                                            //更新主表完成状态
                                            shippingOrdermodel.TOTAL_ORDER_QTY = shippingOrdermodel.TOTAL_ALLOCATED_QTY;
                                            shippingOrdermodel.ORDER_STATUS_SC = OrderStatus.Allocated;
                                        }


                                        dicLogBusinessList[uid].Add(string.Format(C.R("Outbound_000180"), diffQty, shippingDetailmodel.ORIGINAL_QTY, shippingDetailmodel.ALLOCATED_QTY));

                                        // Zero open quantity makes the stop check after the insert
                                        // end the line's allocation.
                                        nowOrderQty = 0;
                                    }
                                }
                                //UI 不用作超发控制，数据由二次分配处理
                                else if (!isOverPick && isVerifyInv && shippingDetailmodel.ALLOCATE_CONTROL == "20" &&
                                    CommonMethod.GetDecReduce(shippingDetailmodel.ALLOCATED_QTY, shippingDetailmodel.ORDER_QTY) >= 0)
                                {
                                    // Control "20" with allocated at or above ORDER_QTY stops
                                    // taking more; the row itself is still inserted.
                                    dicLogBusinessList[uid].Add(C.R("Outbound_000181"));//"允许超发,数据由二次分配处理"
                                    nowOrderQty = 0;
                                }

                                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-新增分配明细"));
                                //记录已被分配的库存
                                if (!_inventories.Any(n => n.LOT == inve.LOT
                                && n.LOC == inve.LOC
                                && n.LPN_ID == inve.LPN_ID
                                && n.CASE_ID == inve.CASE_ID))
                                {
                                    // Only the first row for a given LOT/LOC/LPN_ID/CASE_ID
                                    // combination is recorded.
                                    _inventories.Add(inve);
                                }

                                // The row goes through the caller's unitOfWorkWrap when given,
                                // otherwise straight through the WMS repository.
                                if (unitOfWorkWrap != null)
                                    unitOfWorkWrap.Insert(newOrderDetailModel);
                                else
                                    wMSCrudRepository.Insert(newOrderDetailModel);

                                nowSeqNum += 1;
                                allocateDatas.Add(newOrderDetailModel);
                                tmpShippingDetailModels.Add(newOrderDetailModel);

                                // Marks that substitutes were in play for a row, which turns off
                                // replenishment for the rest of the call.
                                if (skuReplaceRatioQtyList.Count > 1 && !isMoreSkuAllocate)
                                {
                                    isMoreSkuAllocate = true;
                                }

                                LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-执行存储过程"));
                                // Inventory is posted as an Allocate operation on _unitofWork with
                                // the row's own quantity, not pickWays, since the row is in its
                                // own SKU's units.
                                invTransRepository.ExecuteSpInventory(_unitofWork, newOrderDetailModel,
                                    "shipping_pick_detail", "N", InvOperationType.Allocate, Convert.ToDecimal(newOrderDetailModel.ALLOCATED_QTY));

                                // Once the open quantity is used up the line stops, except control
                                // "40", which keeps allocating through the batch.
                                if (shippingDetailmodel.ALLOCATE_CONTROL != "40" && nowOrderQty <= 0)
                                {
                                    dicLogBusinessList[uid].Add(C.R("Outbound_000182"));
                                    isZeroInv = true;
                                    if (allocateDatas.Count == 0)
                                    {
                                        allocateDatas.Add(new shipping_pick_detail());
                                    }
                                    break;
                                }
                            }
                            // The remaining open quantity is handed back to the provider after
                            // each batch.
                            allocateInvPRovideter.SurplusQty = nowOrderQty;

                            LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-验证自动补货"));
                            //自动补货
                            //当前分配库存的单品规并未产生补货
                            //当前分配产生过库存
                            //分配没有失败
                            //规则存在
                            if (!isMoreSkuAllocate && tmpShippingDetailModels.Count > 0 && !string.IsNullOrEmpty(replenishmentTemplateId))
                            {
                                // Replenishment needs a single-SKU allocation, rows created in
                                // this batch and a template id resolved from the wave template and
                                // current rule.
                                var replenishmentTemplate = crudRepositoryBase.Get<replenishment_template>(n => n.REPLENISHMENT_TEMPLATE_ID == replenishmentTemplateId);

                                if (replenishmentTemplate != null)
                                {
                                    // Replenishment settings are looked up for the line's ordered
                                    // SKU and owner (SKU_OWNER_ID falling back to OWNER_ID).
                                    var skuReplenishment = unity.Resolve<CacheOwnerInfo>().GetSkuReplenishment(item.SKU_OWNER_ID == null ? item.OWNER_ID : item.SKU_OWNER_ID, item.SKU_ID);

                                    if (skuReplenishment.Count > 0)
                                    {
                                        // Only distinct, non-empty replenishment locations are
                                        // considered.
                                        var repLocIds = skuReplenishment.Select(n => n.LOC).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();

                                        if (repLocIds.Length > 0)
                                        {
                                            var locationCache = unity.Resolve<CacheLocationData>();

                                            // Rows of this batch are grouped by LOC, keeping only
                                            // locations that have replenishment settings.
                                            var allocatedTuple = tmpShippingDetailModels.Where(n => repLocIds.Contains(n.LOC))
                                                .GroupBy(n => n.LOC).Select(n => new { LOC = n.Key, ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY) }).ToArray();

                                            if (allocatedTuple.Length > 0)
                                            {
                                                var replenishmentTaskRepository = unity.Resolve<IReplenishmentTaskService>();
                                                // Unfinished, uncancelled replenishments for these
                                                // locations are loaded first, so
                                                // HasUnConfirmReplenishment can skip locations
                                                // already being refilled.
                                                replenishmentTaskRepository.Replenishments = GetUnConfirmReplenishments(crudRepositoryBase, item.SKU_OWNER_ID == null ? item.OWNER_ID : item.SKU_OWNER_ID, item.SKU_ID, repLocIds);//获取（未完全完成 & 未取消）的补货单明细

                                                // Options are set before Init with the template:
                                                // record all dispose results, standard mode, and
                                                // ignore unfinished replenishment during preview.
                                                replenishmentTaskRepository.SetOptions(new ReplenishmentTaskOptions() { IsRecordAllDisposeResult = true });
                                                replenishmentTaskRepository.SetOptions(new ReplenishmentPreviewOptions()
                                                {
                                                    SpecifyMode = ReplenishmentMode.STD,
                                                    IsIgnoreUncompletedReplenishment = true
                                                });

                                                replenishmentTaskRepository.Init(replenishmentTemplate);

                                                var previewRequestList = new List<ReplenishmentPreViewRequestDTO>();

                                                foreach (var tuple in allocatedTuple)
                                                {
                                                    var loc = tuple.LOC;

                                                    //未被补货且又被规则通过的LOC
                                                    if (!replenishmentTaskRepository.HasUnConfirmReplenishment(loc))
                                                    {
                                                        // First cannot fail here, because every LOC in the
                                                        // grouping came from skuReplenishment.
                                                        var skuReplenishmentModel = skuReplenishment.First(n => n.LOC == loc);
                                                        // Each preview request is tagged with the order and
                                                        // line that caused it.
                                                        previewRequestList.AddRange(replenishmentTaskRepository.GenerateRepPreView(skuReplenishmentModel,
                                                            new ReplenishmentPreViewRequest()
                                                            {
                                                                ShippingOrderId = item.SHIPPING_ORDER_ID,
                                                                LineId = item.LINE_ID
                                                            }));
                                                    }
                                                }

                                                if (previewRequestList.Count > 0)
                                                {
                                                    // Previews are generated for all requests together
                                                    // and then passed to DisposeInv in one call.
                                                    var previewList = replenishmentTaskRepository.GeneratePre(previewRequestList);

                                                    replenishmentTaskRepository.DisposeInv(previewList);
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            // The stop signal ends the batch loop; the SKU loop checks it again
                            // below.
                            if (isZeroInv)
                            {
                                break;
                            }
                        }

                        if (isZeroInv)
                        {
                            break;
                        }
                    }
                }


                // Neither a row nor a placeholder means nothing could be allocated, and the line
                // fails.
                if (allocateDatas.Count == 0)
                {
                    throw new BusinessException(C.R("Outbound_000183"));
                }

                // Setting SYS-10067 is read without owner; only a trimmed "Y" logs an event with
                // the order's warehouse id.
                var allocate_changeLocation = CacheMethod.GetSetting("SYS-10067", "", unity);
                if (allocate_changeLocation != null && !string.IsNullOrEmpty(allocate_changeLocation.VALUE) && allocate_changeLocation.VALUE.Trim() == "Y")
                {
                    var locIds = new List<string>();
                    locIds.Add(vShippingList.WH_ID);

                    // User and session are read on the calling thread and passed into the
                    // background task, which then does not read UserContext itself.
                    var user = UserContext.GetLoginUser();
                    var ssid = UserContext.GetUserSessionID();
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("Outbound_000184"),
                                   JsonConvert.JsonSerializer(locIds, false), user, ssid, null, null, null, null, null, false, false);
                    });
                }



                //更新出库订单列表                              
                if (allocateDatas.Count > 0)
                {
                    // The out list may hold the empty placeholder instead of real rows when the
                    // line was closed before any row was made.
                    outAllocateDatas = allocateDatas;
                    LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-变更订单明细状态"));
                    // Line status is recomputed from the persisted data and this in-memory detail
                    // before the control-specific overrides below.
                    shippingDetailmodel.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderDetailStatus(shippingDetailmodel.SHIPPING_ORDER_ID,
                       shippingDetailmodel.LINE_ID, unity, shippingDetailmodel);

                    //此处验证超发行为的订单状态
                    if (shippingDetailmodel.ALLOCATE_CONTROL == "40" || shippingDetailmodel.ALLOCATE_CONTROL == "20")
                    {
                        // For controls "40" and "20" the excess is allocated minus original,
                        // floored at 0: allocated 12 and original 10 give 2, while allocated 8
                        // gives 0.
                        outsideOrderQty = CommonMethod.GetDecReduce(shippingDetailmodel.ALLOCATED_QTY, shippingDetailmodel.ORIGINAL_QTY);
                        if (outsideOrderQty < 0)
                        {
                            outsideOrderQty = 0;
                        }
                    }

                    // Controls "10" and "40" close the line at what was reached: ORDER_QTY becomes
                    // allocated + picked + shipped and status Allocated.
                    if (shippingDetailmodel.ALLOCATE_CONTROL == "10" || shippingDetailmodel.ALLOCATE_CONTROL == "40")
                    {
                        shippingDetailmodel.ORDER_QTY = CommonMethod.GetDecPlus(shippingDetailmodel.ALLOCATED_QTY, shippingDetailmodel.PICKED_QTY, shippingDetailmodel.SHIPPED_QTY);
                        shippingDetailmodel.ORDER_STATUS_SC = OrderStatus.Allocated;
                    }


                    // Control "50" refuses a partial result: PartAllocated status or ORDER_QTY
                    // differing from ALLOCATED_QTY fails the whole call.
                    if (shippingDetailmodel.ALLOCATE_CONTROL == "50")
                    {
                        if (shippingDetailmodel.ORDER_STATUS_SC == OrderStatus.PartAllocated ||
                            shippingDetailmodel.ORDER_QTY != shippingDetailmodel.ALLOCATED_QTY
                            )
                        {
                            throw new BusinessException(C.R("设置不允许部分分配,分配量小于原始量,不能分配"));
                        }
                    }

                    //分配中自动满足数量问题 --- 满足数据 ORDER_QTY == ALLOCATED_QTY 满足
                    if (shippingDetailmodel.ORDER_STATUS_SC == OrderStatus.Allocated && isVerifyInv)
                    {
                        // A fully allocated line under verification is checked once more, and then
                        // ORDER_QTY is set equal to ALLOCATED_QTY.
                        CommonMethod.CheckAllocateControl(shippingDetailmodel.ALLOCATE_CONTROL,
                                                              shippingDetailmodel.ALLOCATED_QTY ?? 0, shippingDetailmodel.ORDER_QTY ?? 0);
                        shippingDetailmodel.ORDER_QTY = shippingDetailmodel.ALLOCATED_QTY;
                    }

                    // Nulls on the detail are normalised before the SQL update.
                    CommonMethod.ConvertNULL(shippingDetailmodel);
                    shippingDetailmodel.TRANSACTION_ID = uid;
                    LogEx.LogInfo(C.R("自动分配:多线程-单条明细" + uid + "分配-通过SQL 更新 ShippingOrderDetail"));
                    // The SQL implementation is chosen by the upper-cased database type. The
                    // update gets the running total and the excess, and must report exactly one
                    // affected row or the call fails.
                    if (WorkContextExtensions.Resolve<IOutboundSql>(unity, dataBaseType.ToUpper()).AllocateUpdateShippingDetail(shippingDetailmodel, allocatedQty, outsideOrderQty) != 1)
                    {
                        throw new BusinessException(C.R("Outbound_000185"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the business errors above, is logged under this line's
                // uid. It is then rethrown as a new BusinessException carrying only the message,
                // so the original type and stack are not passed on.
                dicLogBusinessList[uid].Add(C.R("Outbound_000186") + ex.Message);
                throw new BusinessException(ex.Message);
            }
        }
    }
}
