/*
 * Allocates stock to one line of an inventory transfer order. It reloads the stored line and its
 * header, checks their status and open quantity, then turns available inventory rows into
 * inv_transfer_pick_detail rows. There are two paths. The rule path uses the allocation-rule
 * details from InvCommonMethod.PublicAllocateFunc and applies pack rounding and a difference
 * tolerance. The rotation path queries inventory by the line's FROM_ attributes under a SKU- or
 * owner-level rotation rule and fills greedily. On both paths, each kept pick row goes through
 * LocationService.LocValidateCheck against the transfer's existing New pick rows, and
 * InvTransRecord.ExecuteSpInventory is called for it with the TransferAllocate operation. Failed
 * checks throw BusinessException.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using System.Collections.Generic;
using SCM.Contract.Common;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Processor;
using Quantum.FrameWorkCore.Cache;
using System.Data;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移动单主业务
    /// </summary>
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// 执行移库分配
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="dicLogBusinessList"></param>
        /// <param name="businessId"></param>
        public void ExecuteTransferAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            inv_transfer_detail item,
            string userID,
            Dictionary<string, List<string>> dicLogBusinessList = null,
            string businessId = null)
        {

            // All repositories and helpers are resolved from the caller's work context rather than
            // created here.
            var inv_transferRepository = unity.Resolve<CrudRepository<inv_transfer>>();
            var inv_transfer_detailRepository = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var inv_transfer_pick_detailRepository = unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var v_inventoryRepository = unity.Resolve<CrudRepository<vinventory>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransHelper = unity.Resolve<InvTransRecord>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var LocationService = unity.Resolve<ILocationService>();
            // The stored detail is reloaded by the item's TRANSFER_ID and LINE_ID. Status and
            // quantity checks use the stored values. The item supplies the requested TRANSFER_QTY
            // and the fields mapped onto each pick row.
            var inv_transfer_DetailInfo = inv_transfer_detailRepository.GetByID(item.TRANSFER_ID, item.LINE_ID);
            // The header is looked up through the stored detail's TRANSFER_ID, so a missing header
            // stops the call before any allocation.
            var inv_transferModel = inv_transferRepository.GetByID(inv_transfer_DetailInfo.TRANSFER_ID);
            #region 检查

            if (inv_transferModel == null)
            {
                throw new BusinessException(C.R("Inv_000080"));
            }

            // A closed transfer cannot be allocated, whatever its type or line status.
            if (inv_transferModel.TRANSFER_STATUS_SC == InvTransferStatus.Closed)
                throw new BusinessException(C.R("Inv_000081"));

            // Transfers of type InvMove skip the line-status check. Every other type requires the
            // line to be New, PartAllocated or PartConfirmed, so any other line status is refused
            // with Inv_000082.
            if (inv_transferModel.TRANSFER_TYPE_SC != "InvMove")
            {
                if (
                    !(inv_transfer_DetailInfo.TRANSFER_STATUS_SC.Equals(InvTransferStatus.New) ||
                      inv_transfer_DetailInfo.TRANSFER_STATUS_SC.Equals(InvTransferStatus.PartAllocated) ||
                      inv_transfer_DetailInfo.TRANSFER_STATUS_SC.Equals(InvTransferStatus.PartConfirmed)

                      ))
                {
                    throw new BusinessException(C.R("Inv_000082"));
                }
            }

            // Open quantity is TRANSFER_QTY minus allocated minus confirmed, read through
            // GetDecValue. For example, 100 ordered, 60 allocated and 40 confirmed leaves 0, which
            // is refused with the same message as a bad status.
            if ((inv_transfer_DetailInfo.TRANSFER_QTY.GetDecValue() -
                 inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY.GetDecValue() - inv_transfer_DetailInfo.TRANSFER_CONFIRM_QTY.GetDecValue()) <= 0)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }

            #endregion

            var allocateRuleID = String.Empty;
            var cache = CacheManager.GetCache();
            var allocateStockedUpEX = SessionEx.NewInstanceEachCall.GetSession<string>("IsAllocateRuleID");

            if (!string.IsNullOrWhiteSpace(allocateStockedUpEX))
            {
                //白名单不为空 属于销售出库单，并且在白名单内。走白名单内的规则分配
                if (allocateStockedUpEX == "Y")
                {
                    allocateRuleID = "";
                }
            }
            allocateRuleID = "";

            // 获取计划可移动数量
            var invTransferQty = (decimal?)Math.Min(item.TRANSFER_QTY.GetDecValue(), inv_transfer_DetailInfo.TRANSFER_QTY.GetDecValue() -
                 inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY.GetDecValue() - inv_transfer_DetailInfo.TRANSFER_CONFIRM_QTY.GetDecValue());
            // invTransferQty, computed just above, is the smaller of the requested and the open
            // quantity. Requested 80 against 100 ordered, 30 allocated and 20 confirmed gives
            // min(80, 50) = 50. It shrinks as pick rows are created and is the loops' stop
            // condition. AllocStockupQty sums the quantities counted on the rule path and is
            // passed to the final detail update there.
            var AllocStockupQty = 0m;

            // Holds the candidate inventory rows of whichever path runs; on the rule path it is
            // reassigned for each rule.
            var stockUp_Vinventorys = new List<vinventory>();
            #region 自动分配
            // A non-empty allocation rule id selects the rule path; otherwise the rotation path in
            // the else branch runs.
            if (!String.IsNullOrEmpty(allocateRuleID))
            {
                // PublicAllocateFunc returns one entry per allocation-rule detail, whose value is
                // query text run against the data context below. An empty result means no rule
                // applies, and the call fails with Inv_000084.
                var AllocateRules = invCommonMethod.PublicAllocateFunc(allocateRuleID, inv_transfer_DetailInfo, invTransferQty.Value, unity, _unitofWork, userID) as Dictionary<allocate_rule_detail, string>;
                if (AllocateRules.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000084"));
                }

                // Collects only the pick rows that pass the quantity and tolerance checks. They
                // are location-checked and added together after all rules have run.
                var transferPickDetails = new List<inv_transfer_pick_detail>();

                #region 根据库存明细生成移库分摊信息
                // Rules are processed in the dictionary's enumeration order, each contributing
                // rows while quantity remains.
                foreach (var alloc in AllocateRules)
                {
                    #region 获取带拼箱的库存分配查询结果
                    // Runs the rule's query. ProcessStockupVinventory then adjusts the rows,
                    // working on AVAILABLE_QTY, before rows without positive availability are
                    // dropped. A rule that yields no usable rows is skipped rather than failing
                    // the call.
                    stockUp_Vinventorys = _unitofWork.DataContext.GetDataObjectList<vinventory>(alloc.Value);

                    this.ProcessStockupVinventory(stockUp_Vinventorys, item.SKU_OWNER_ID, ProcessStockupFunctionEnum.ALLOCATION.ToString(), unity, "AVAILABLE_QTY", item.SKU_ID, dicLogBusinessList, businessId);
                    stockUp_Vinventorys = stockUp_Vinventorys.Where(n => n.AVAILABLE_QTY > 0).ToList();
                    if (stockUp_Vinventorys == null || stockUp_Vinventorys.Count == 0) continue;
                    #endregion

                    //遍历移动数据，生成移动信息
                    foreach (var vinventory in stockUp_Vinventorys)
                    {
                        if (vinventory.AVAILABLE_QTY == 0) continue;
                        var availableQty = vinventory.AVAILABLE_QTY.GetDecValue();
                        // Each pick row starts as a copy of the requested item built by
                        // CommonMethod.MapData with the FROM_ prefix setting, then gets New
                        // status.
                        var inv_transfer_pick_detailModel = CommonMethod.MapData<inv_transfer_detail, inv_transfer_pick_detail>(item, new inv_transfer_pick_detail(), null, "FROM_", true, false, true, false);//创建新的明细容器
                        inv_transfer_pick_detailModel.TRANSFER_STATUS_SC = CommonStatus.New;
                        #region 判断各属性是否有值，如果为空使用可用库存赋值，否则赋值为需求值 （原地移动时，与来自库存赋值相同，已分配时会修改库位。LPN与箱号会根据规则判断在哪个环节修改）
                        // For each source attribute, a value set on the stored detail pins the
                        // pick row to it, and a blank one takes the inventory row's value. Target
                        // LOC, LPN and case fall back to the inventory row's own source values
                        // when the line names no target.
                        if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT))
                            inv_transfer_pick_detailModel.LOT = vinventory.LOT;
                        else
                            inv_transfer_pick_detailModel.LOT = inv_transfer_DetailInfo.FROM_LOT;

                        if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_KEY_LOT))
                            inv_transfer_pick_detailModel.KEY_LOT = vinventory.KEY_LOT;
                        else
                            inv_transfer_pick_detailModel.KEY_LOT = inv_transfer_DetailInfo.FROM_KEY_LOT;

                        // LOC, LPN_ID and CASE_ID are assigned again by the full if/else blocks
                        // below, which decide their final values.
                        if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOC))
                            inv_transfer_pick_detailModel.LOC = vinventory.LOC;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_LPN_ID))
                            inv_transfer_pick_detailModel.LPN_ID = vinventory.LPN_ID;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_CASE_ID))
                            inv_transfer_pick_detailModel.CASE_ID = vinventory.CASE_ID;

                        if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOC))
                            inv_transfer_pick_detailModel.LOC = vinventory.LOC;
                        else
                            inv_transfer_pick_detailModel.LOC = inv_transfer_DetailInfo.FROM_LOC;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_LPN_ID))
                            inv_transfer_pick_detailModel.LPN_ID = vinventory.LPN_ID;
                        else
                            inv_transfer_pick_detailModel.LPN_ID = inv_transfer_DetailInfo.FROM_LPN_ID;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_CASE_ID))
                            inv_transfer_pick_detailModel.CASE_ID = vinventory.CASE_ID;
                        else
                            inv_transfer_pick_detailModel.CASE_ID = inv_transfer_DetailInfo.FROM_CASE_ID;

                        if (string.IsNullOrEmpty(inv_transfer_DetailInfo.TO_LOC))
                            inv_transfer_pick_detailModel.TO_LOC = vinventory.LOC;
                        else
                            inv_transfer_pick_detailModel.TO_LOC = inv_transfer_DetailInfo.TO_LOC;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.TO_LPN_ID))
                            inv_transfer_pick_detailModel.TO_LPN_ID = vinventory.LPN_ID;
                        else
                            inv_transfer_pick_detailModel.TO_LPN_ID = inv_transfer_DetailInfo.TO_LPN_ID;

                        if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.TO_CASE_ID))
                            inv_transfer_pick_detailModel.TO_CASE_ID = vinventory.CASE_ID;
                        else
                            inv_transfer_pick_detailModel.TO_CASE_ID = inv_transfer_DetailInfo.TO_CASE_ID;

                        // A fresh GUID in "N" format (32 hex digits, no hyphens) identifies each
                        // pick row.
                        inv_transfer_pick_detailModel.GUID = Guid.NewGuid().ToString("N");
                        #endregion

                        #region 根据分配包装等级判断转移的包装数量
                        // realQty is what this inventory row contributes under the rule's package
                        // level; 0 means the row yields no pick row.
                        decimal realQty = 0;
                        // Above the smallest level, only whole packs are moved: realQty =
                        // min(floor(available/pack), floor(needed/pack)) * pack. For example, pack
                        // 12, available 50 and needed 30 give 4 and 2 packs, so 24. If either
                        // count is under 1, realQty stays 0 and the row is skipped below.
                        if (alloc.Key.PACKAGE_LEVEL_SC != "1")//不是最小单位，需要判断整除极值
                        {
                            // If the stored detail has no positive PACK_QTY, no pack rounding
                            // happens, realQty stays 0 and the inventory row is skipped.
                            decimal packQty = inv_transfer_DetailInfo.PACK_QTY.GetDecValue();
                            if (inv_transfer_DetailInfo != null && packQty > 0)
                            {
                                var danchuanNum = Math.Floor(availableQty / packQty);//单传数量
                                var tansferNum = Math.Floor(invTransferQty.Value / packQty);//移动数量
                                if (danchuanNum >= 1 && tansferNum >= 1)
                                {
                                    if (danchuanNum > tansferNum)
                                    {
                                        realQty = tansferNum * packQty;
                                    }
                                    else
                                    {
                                        realQty = danchuanNum * packQty;
                                    }
                                }
                                // PACK_QTY and UOM_ID are copied from the line so the pick row
                                // records the pack it was counted in.
                                inv_transfer_pick_detailModel.PACK_QTY = packQty;
                                //包装单位也应该赋值
                                inv_transfer_pick_detailModel.UOM_ID = inv_transfer_DetailInfo.UOM_ID;
                            }
                        }
                        else//最小单位 整箱 判断是否整箱
                        {
                            // At the smallest level with the whole-package flag, an inventory row
                            // must carry an LPN or a case id and is taken in full. Rows with
                            // neither are skipped.
                            if (alloc.Key.IS_WHOLE_PACKAGE == "Y")
                            {
                                if (CommonMethod.CheckIsNull(inv_transfer_pick_detailModel.LPN_ID) && CommonMethod.CheckIsNull(inv_transfer_pick_detailModel.CASE_ID))
                                {
                                    continue;
                                }
                                realQty = CommonMethod.GetDecValue(availableQty);
                            }
                            //整箱数量小于或等于分配时，按分配数量计算
                            else if (availableQty >= invTransferQty)
                            {
                                // Otherwise the row yields the lesser of its availability and the
                                // remaining need. Available 50 with 30 needed gives 30; available
                                // 20 with 30 needed gives 20.
                                realQty = invTransferQty.Value;
                            }
                            else
                            {
                                realQty = availableQty;

                            }
                        }

                        #endregion

                        // A zero quantity means the row could not contribute under the pack rules,
                        // so no pick row is made from it.
                        if (realQty == 0) continue;
                        inv_transfer_pick_detailModel.TRANSFER_QTY = realQty;
                        // The pick quantity is capped at the inventory row's availability whenever
                        // that availability is positive.
                        if (inv_transfer_pick_detailModel.TRANSFER_QTY > Convert.ToDecimal(availableQty) && Convert.ToDecimal(availableQty) > 0)
                            inv_transfer_pick_detailModel.TRANSFER_QTY = Convert.ToDecimal(availableQty);

                        //剩余计划执行数量
                        invTransferQty = CommonMethod.GetDecReduce(invTransferQty, inv_transfer_pick_detailModel.TRANSFER_QTY);

                        // This check applies when the rule has a positive difference tolerance
                        // smaller than the ordered quantity. The gap between the ordered and the
                        // already allocated quantity is measured before this row is counted, and a
                        // gap at or under the tolerance fails with Inv_000085. For example,
                        // ordered 100, allocated 95 and tolerance 10 give a gap of 5, so the call
                        // throws.
                        if (alloc.Key.ALLOCATE_DIFF_QTY.GetDecValue() > 0)
                        {
                            if (alloc.Key.ALLOCATE_DIFF_QTY.GetDecValue() < inv_transfer_DetailInfo.TRANSFER_QTY)
                            {
                                decimal diffQty = Math.Abs(CommonMethod.GetDecReduce(inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY, inv_transfer_DetailInfo.TRANSFER_QTY));
                                if (diffQty <= alloc.Key.ALLOCATE_DIFF_QTY)
                                {
                                    throw new BusinessException(C.R("Inv_000085"));
                                }
                            }
                        }

                        // The row's quantity is added to the stored detail's allocated total and
                        // to AllocStockupQty. The tolerance branch below may take it back out of
                        // the allocated total.
                        inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY += inv_transfer_pick_detailModel.TRANSFER_QTY;
                        AllocStockupQty += inv_transfer_pick_detailModel.TRANSFER_QTY.Value;

                        //更新移库单头状态
                        //差异数
                        var diffHeaderQty = alloc.Key.ALLOCATE_DIFF_QTY.GetDecValue();
                        //未分配数
                        var valQtyH = Math.Abs(CommonMethod.GetDecReduce(inv_transfer_DetailInfo.TRANSFER_QTY, inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY));

                        // With a tolerance, a row is kept only if the unallocated rest afterwards
                        // is within it. Ordered 100 with tolerance 5 and a row of 60 leaves 40, so
                        // the allocated total and the remaining need are restored and the row is
                        // dropped. A row of 96 leaves 4 and marks the line Allocated. Without a
                        // tolerance, the line becomes Allocated once allocation reaches the
                        // ordered quantity, otherwise PartAllocated.
                        if (diffHeaderQty > 0)
                        {
                            //移动数量不大于分配差异数，发分配、配置所有明细至已分配
                            if (diffHeaderQty >= valQtyH)
                            {
                                inv_transfer_DetailInfo.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;
                            }
                            else
                            {
                                inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY -= inv_transfer_pick_detailModel.TRANSFER_QTY;
                                invTransferQty = CommonMethod.GetDecPlus(invTransferQty, inv_transfer_pick_detailModel.TRANSFER_QTY);
                                continue;
                            }
                        }
                        else
                        {
                            if (inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY >= inv_transfer_DetailInfo.TRANSFER_QTY)
                                inv_transfer_DetailInfo.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;
                            else
                                inv_transfer_DetailInfo.TRANSFER_STATUS_SC = InvTransferStatus.PartAllocated;
                        }
                        inv_transfer_pick_detailModel.TO_KEY_LOT = "";//应用后根据目标LPN
                        inv_transfer_pick_detailModel.TO_LOT = "";//应用后根据目标LPN
                        //数据校验
                        CommonMethod.CheckQty(inv_transfer_pick_detailModel);
                        //空值转换
                        CommonMethod.ConvertNULL(inv_transfer_pick_detailModel, true);
                        // Validation, null conversion and AutoFillModelData run before the row is
                        // queued, so the added row and the stock call below see the same values.
                        this.AutoFillModelData(inv_transfer_pick_detailModel);
                        transferPickDetails.Add(inv_transfer_pick_detailModel);

                        // The inventory effect of each kept row is applied at once through
                        // ExecuteSpInventory with the TransferAllocate operation, before the
                        // batch's location checks run.
                        invTransHelper.ExecuteSpInventory(_unitofWork, inv_transfer_pick_detailModel, "inv_transfer_pick_detail", "N", InvOperationType.TransferAllocate, CommonMethod.GetDecValue(inv_transfer_pick_detailModel.TRANSFER_QTY));

                        // Once nothing remains, the rest of this rule's rows are skipped; the
                        // outer loop still moves on to the next rule.
                        if (invTransferQty <= 0) break;
                    }

                }
                #endregion

                #region 清除之前分配的LPN明细
                // Location checks and adding happen only when at least one pick row was produced;
                // otherwise the call fails with Processor_000031.
                if (transferPickDetails.Count > 0)
                {
                    #region 根据分配规则查找相应目标库存 并判断库区与库位策略
                    var toLocs = transferPickDetails.Select(s => s.TO_LOC).Distinct().ToList();//添加索引
                    crudRepositoryBase.GetByQuery<location>(q => toLocs.Contains(q.LOC), true);

                    // The transfer's existing New pick rows are projected into LocStrategyData.
                    // They are passed to every LocValidateCheck call as context for the target
                    // location strategy.
                    var locStrategy = crudRepositoryBase.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == item.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New, true, true).Select(s => new LocStrategyData()
                    {
                        Qty = s.TRANSFER_QTY,
                        LpnId = s.TO_LPN_ID,
                        CaseId = s.TO_CASE_ID,
                        SkuId = s.SKU_ID,
                        OwnerId = s.OWNER_ID,
                        Loc = s.TO_LOC,
                        KeyLot = s.KEY_LOT,
                        OrderId = s.TRANSFER_ID
                    }).ToList();

                    // Each target location is checked with the OriginalInventoryMove operation for
                    // the Transfer business type. An exception from LocValidateCheck stops the
                    // call before the rows are added to the context.
                    foreach (var item_TransferAllocated in transferPickDetails)
                    {
                        LocationService.LocValidateCheck(item_TransferAllocated.TO_LOC, LocStrategyOperationType.OriginalInventoryMove, LocStrategyBusinessType.Transfer, new LocStrategyData()
                        {
                            Qty = item_TransferAllocated.TRANSFER_QTY,
                            LpnId = item_TransferAllocated.TO_LPN_ID,
                            CaseId = item_TransferAllocated.TO_CASE_ID,
                            SkuId = item_TransferAllocated.SKU_ID,
                            OwnerId = item_TransferAllocated.OWNER_ID,
                            Loc = item_TransferAllocated.TO_LOC,
                            KeyLot = item_TransferAllocated.KEY_LOT,
                            OrderId = item_TransferAllocated.TRANSFER_ID
                        }, locStrategy);
                    }
                    #endregion

                    // The pick rows are added to the data context in one batch, not inserted one
                    // by one as on the rotation path.
                    _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(transferPickDetails);
                    var _Cache = CacheManager.GetCache();

                    var warehouseModel = CommonHelper.GetWarehouseFromSession();

                    // The SQL helper is picked by the session warehouse's database type,
                    // upper-cased.
                    var outboundSql = unity.Resolve<IOutboundSql>(warehouseModel.WH_DATABASE_TYPE.ToUpper());
                    // The stored detail is updated through this helper together with
                    // AllocStockupQty. Any result other than exactly one affected row fails with
                    // Inv_000098.
                    if (outboundSql.InvTransferAllocateUpdateInvTransferDetail(inv_transfer_DetailInfo, AllocStockupQty, null) != 1)
                    {
                        throw new BusinessException(C.R("Inv_000098"));
                    }
                }
                else
                {
                    throw new BusinessException(C.R("Processor_000031"));
                }
                #endregion

            }
            #endregion
            #region 智能分配
            else
            {
                // The rotation rule comes from the SKU rule for the line's SKU_OWNER_ID and
                // SKU_ID. If that rule is missing or blank, the owner's rule is used; with
                // neither, it stays empty.
                var rotationRuleID = "";
                var SkuRule = skuRuleRepository.GetByID(inv_transfer_DetailInfo.SKU_OWNER_ID, inv_transfer_DetailInfo.SKU_ID);
                if (SkuRule != null && !string.IsNullOrEmpty(SkuRule.ROTATION_RULE_ID))
                {
                    rotationRuleID = SkuRule.ROTATION_RULE_ID;
                }
                else
                {
                    var ownerModel = ownerRepository.GetByID(inv_transfer_DetailInfo.OWNER_ID);
                    if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ROTATION_RULE_ID))
                    {
                        rotationRuleID = ownerModel.ROTATION_RULE_ID;
                    }
                }

                // vInventory serves only as a query template holding the filters taken from the
                // line.
                vinventory vInventory = new vinventory();

                // When lot, location, LPN and case are all given, the source is fully pinned. The
                // template holds only those four fields and an AVAILABLE_QTY > 0 condition, and is
                // searched by page, so the rotation rule plays no part.
                if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT) && !string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOC) && !string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LPN_ID) &&
                    !string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_CASE_ID))
                {
                    vInventory.LOT = inv_transfer_DetailInfo.FROM_LOT;
                    vInventory.LOC = inv_transfer_DetailInfo.FROM_LOC;
                    vInventory.LPN_ID = inv_transfer_DetailInfo.FROM_LPN_ID;
                    vInventory.CASE_ID = inv_transfer_DetailInfo.FROM_CASE_ID;
                    var para = invCommonMethod.GetSearchParaByModel(vInventory);
                    para.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "AVAILABLE_QTY",
                        Method = QueryMethod.GreaterThan,
                        Value = 0
                    });
                    stockUp_Vinventorys = v_inventoryRepository.GetByPage(para).ToList();
                }
                else
                {
                    // Otherwise, owner and SKU are always filtered, plus each FROM_ attribute the
                    // line sets. Strings count only when non-empty, dates only when set and not
                    // DateTime.MinValue, and LOT_ATTR26 to LOT_ATTR30 whenever they have a value.
                    vInventory.OWNER_ID = inv_transfer_DetailInfo.OWNER_ID;
                    vInventory.SKU_ID = inv_transfer_DetailInfo.SKU_ID;
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT))
                    {
                        vInventory.LOT = inv_transfer_DetailInfo.FROM_LOT;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_KEY_LOT))
                    {
                        vInventory.KEY_LOT = inv_transfer_DetailInfo.FROM_KEY_LOT;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOC))
                    {
                        vInventory.LOC = inv_transfer_DetailInfo.FROM_LOC;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LPN_ID))
                    {
                        vInventory.LPN_ID = inv_transfer_DetailInfo.FROM_LPN_ID;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_CASE_ID))
                    {
                        vInventory.CASE_ID = inv_transfer_DetailInfo.FROM_CASE_ID;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_EXTERNAL_LOT))
                    {
                        vInventory.EXTERNAL_LOT = inv_transfer_DetailInfo.FROM_EXTERNAL_LOT;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_SKU_PROPERTY))
                    {
                        vInventory.SKU_PROPERTY = inv_transfer_DetailInfo.FROM_SKU_PROPERTY;
                    }
                    if (inv_transfer_DetailInfo.FROM_PRODUCE_DATE.HasValue && inv_transfer_DetailInfo.FROM_PRODUCE_DATE != DateTime.MinValue)
                    {
                        vInventory.PRODUCE_DATE = inv_transfer_DetailInfo.FROM_PRODUCE_DATE;
                    }
                    if (inv_transfer_DetailInfo.FROM_EXPIRE_DATE != null && inv_transfer_DetailInfo.FROM_EXPIRE_DATE != DateTime.MinValue)
                    {
                        vInventory.EXPIRE_DATE = inv_transfer_DetailInfo.FROM_EXPIRE_DATE;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR01))
                    {
                        vInventory.LOT_ATTR01 = inv_transfer_DetailInfo.FROM_LOT_ATTR01;

                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR02))
                    {
                        vInventory.LOT_ATTR02 = inv_transfer_DetailInfo.FROM_LOT_ATTR02;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR03))
                    {
                        vInventory.LOT_ATTR03 = inv_transfer_DetailInfo.FROM_LOT_ATTR03;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR04))
                    {
                        vInventory.LOT_ATTR04 = inv_transfer_DetailInfo.FROM_LOT_ATTR04;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR05))
                    {
                        vInventory.LOT_ATTR05 = inv_transfer_DetailInfo.FROM_LOT_ATTR05;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR06))
                    {
                        vInventory.LOT_ATTR06 = inv_transfer_DetailInfo.FROM_LOT_ATTR06;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR07))
                    {
                        vInventory.LOT_ATTR07 = inv_transfer_DetailInfo.FROM_LOT_ATTR07;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR08))
                    {
                        vInventory.LOT_ATTR08 = inv_transfer_DetailInfo.FROM_LOT_ATTR08;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR09))
                    {
                        vInventory.LOT_ATTR09 = inv_transfer_DetailInfo.FROM_LOT_ATTR09;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR10))
                    {
                        vInventory.LOT_ATTR10 = inv_transfer_DetailInfo.FROM_LOT_ATTR10;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR11))
                    {
                        vInventory.LOT_ATTR11 = inv_transfer_DetailInfo.FROM_LOT_ATTR11;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR12))
                    {
                        vInventory.LOT_ATTR12 = inv_transfer_DetailInfo.FROM_LOT_ATTR12;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR13))
                    {
                        vInventory.LOT_ATTR13 = inv_transfer_DetailInfo.FROM_LOT_ATTR13;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR14))
                    {
                        vInventory.LOT_ATTR14 = inv_transfer_DetailInfo.FROM_LOT_ATTR14;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR15))
                    {
                        vInventory.LOT_ATTR15 = inv_transfer_DetailInfo.FROM_LOT_ATTR15;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR16))
                    {
                        vInventory.LOT_ATTR16 = inv_transfer_DetailInfo.FROM_LOT_ATTR16;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR17))
                    {
                        vInventory.LOT_ATTR17 = inv_transfer_DetailInfo.FROM_LOT_ATTR17;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR18))
                    {
                        vInventory.LOT_ATTR18 = inv_transfer_DetailInfo.FROM_LOT_ATTR18;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR19))
                    {
                        vInventory.LOT_ATTR19 = inv_transfer_DetailInfo.FROM_LOT_ATTR19;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR20))
                    {
                        vInventory.LOT_ATTR20 = inv_transfer_DetailInfo.FROM_LOT_ATTR20;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR21))
                    {
                        vInventory.LOT_ATTR21 = inv_transfer_DetailInfo.FROM_LOT_ATTR21;
                    }
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR22))
                    {
                        vInventory.LOT_ATTR22 = inv_transfer_DetailInfo.FROM_LOT_ATTR22;
                    }

                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR23))
                    {
                        vInventory.LOT_ATTR23 = inv_transfer_DetailInfo.FROM_LOT_ATTR23;
                    }

                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR24))
                    {
                        vInventory.LOT_ATTR24 = inv_transfer_DetailInfo.FROM_LOT_ATTR24;
                    }

                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT_ATTR25))
                    {
                        vInventory.LOT_ATTR25 = inv_transfer_DetailInfo.FROM_LOT_ATTR25;
                    }

                    if (inv_transfer_DetailInfo.FROM_LOT_ATTR26.HasValue)
                    {
                        vInventory.LOT_ATTR26 = inv_transfer_DetailInfo.FROM_LOT_ATTR26;
                    }

                    if (inv_transfer_DetailInfo.FROM_LOT_ATTR27.HasValue)
                    {
                        vInventory.LOT_ATTR27 = inv_transfer_DetailInfo.FROM_LOT_ATTR27;
                    }

                    if (inv_transfer_DetailInfo.FROM_LOT_ATTR28.HasValue)
                    {
                        vInventory.LOT_ATTR28 = inv_transfer_DetailInfo.FROM_LOT_ATTR28;
                    }

                    if (inv_transfer_DetailInfo.FROM_LOT_ATTR29.HasValue)
                    {
                        vInventory.LOT_ATTR29 = inv_transfer_DetailInfo.FROM_LOT_ATTR29;
                    }

                    if (inv_transfer_DetailInfo.FROM_LOT_ATTR30.HasValue)
                    {
                        vInventory.LOT_ATTR30 = inv_transfer_DetailInfo.FROM_LOT_ATTR30;
                    }

                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_FACTORY_CODE))
                    {
                        vInventory.FACTORY_CODE = inv_transfer_DetailInfo.FROM_FACTORY_CODE;
                    }

                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_STORAGE_LOCATION))
                    {
                        vInventory.STORAGE_LOCATION = inv_transfer_DetailInfo.FROM_STORAGE_LOCATION;
                    }

                    // PACK_ID is matched against the line's own PACK_ID, not a FROM_ field.
                    if (!string.IsNullOrEmpty(inv_transfer_DetailInfo.PACK_ID))
                    {
                        vInventory.PACK_ID = inv_transfer_DetailInfo.PACK_ID;
                    }

                    if (inv_transfer_DetailInfo.FROM_RECEIPT_DATE.HasValue && inv_transfer_DetailInfo.FROM_RECEIPT_DATE != DateTime.MinValue)
                    {
                        vInventory.RECEIPT_DATE = inv_transfer_DetailInfo.FROM_RECEIPT_DATE;
                    }

                    // SetGetvinvSql turns the template and rotation rule into query text, and the
                    // loop below consumes the rows in the order this query returns them.
                    var sql = SetGetvinvSql(vInventory, rotationRuleID, unity, _unitofWork);
                    stockUp_Vinventorys = _unitofWork.DataContext.GetDataObjectList<vinventory>(sql);
                }
                //为缓存视图信息（普通库存以及加拼箱件库存）增加相应的可分配拼箱库存列，在需要相应转化的地方进行相应的转化处理
                
                this.ProcessStockupVinventory(stockUp_Vinventorys, item.SKU_OWNER_ID, ProcessStockupFunctionEnum.ALLOCATION.ToString(), unity, "AVAILABLE_QTY", item.SKU_ID, dicLogBusinessList, businessId);
                // Rows are first adjusted by ProcessStockupVinventory, then those without positive
                // AVAILABLE_QTY are dropped. If none remain, the call fails with Inv_000087,
                // whereas the rule path just skips an empty rule.
                stockUp_Vinventorys = stockUp_Vinventorys.Where(n => n.AVAILABLE_QTY > 0).ToList();
                if (stockUp_Vinventorys == null || stockUp_Vinventorys.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000087"));
                }

                #region 根据分配规则查找相应目标库存 并判断库区与库位策略
                // This is the same LocStrategyData context as on the rule path: the transfer's
                // existing New pick rows, read once before the loop.
                var item_Details = crudRepositoryBase.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == item.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New, true, true).Select(s => new LocStrategyData()
                {
                    Qty = s.TRANSFER_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.TRANSFER_ID
                }).ToList();

                // Rows are filled greedily, each taking min(remaining, available). With 50 needed
                // and rows of 30 and 40, the first gives 30 and the second 20, then the loop
                // breaks. No pack rounding or tolerance applies here. If stock runs out first, the
                // line is left partly allocated without an error.
                foreach (var s_invrentory in stockUp_Vinventorys)
                {
                    if (s_invrentory.AVAILABLE_QTY == 0) continue;

                    // The pick row is built, and its source and target fields resolved, the same
                    // way as on the rule path.
                    var inv_transfer_pick_detailModel = CommonMethod.MapData<inv_transfer_detail, inv_transfer_pick_detail>(item, new inv_transfer_pick_detail(), null, "FROM_", true, false, true, false);
                    inv_transfer_pick_detailModel.TRANSFER_STATUS_SC = CommonStatus.New;
                    #region 判断各属性是否有值，如果为空使用可用库存赋值，否则赋值为需求值 （原地移动时，与来自库存赋值相同，已分配时会修改库位。LPN与箱号会根据规则判断在哪个环节修改）
                    if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOT))
                        inv_transfer_pick_detailModel.LOT = s_invrentory.LOT;
                    else
                        inv_transfer_pick_detailModel.LOT = inv_transfer_DetailInfo.FROM_LOT;

                    if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_KEY_LOT))
                        inv_transfer_pick_detailModel.KEY_LOT = s_invrentory.KEY_LOT;
                    else
                        inv_transfer_pick_detailModel.KEY_LOT = inv_transfer_DetailInfo.FROM_KEY_LOT;

                    if (string.IsNullOrEmpty(inv_transfer_DetailInfo.FROM_LOC))
                        inv_transfer_pick_detailModel.LOC = s_invrentory.LOC;
                    else
                        inv_transfer_pick_detailModel.LOC = inv_transfer_DetailInfo.FROM_LOC;

                    if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_LPN_ID))
                        inv_transfer_pick_detailModel.LPN_ID = s_invrentory.LPN_ID;
                    else
                        inv_transfer_pick_detailModel.LPN_ID = inv_transfer_DetailInfo.FROM_LPN_ID;

                    if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.FROM_CASE_ID))
                        inv_transfer_pick_detailModel.CASE_ID = s_invrentory.CASE_ID;
                    else
                        inv_transfer_pick_detailModel.CASE_ID = inv_transfer_DetailInfo.FROM_CASE_ID;

                    if (string.IsNullOrEmpty(inv_transfer_DetailInfo.TO_LOC))
                        inv_transfer_pick_detailModel.TO_LOC = s_invrentory.LOC;
                    else
                        inv_transfer_pick_detailModel.TO_LOC = inv_transfer_DetailInfo.TO_LOC;

                    if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.TO_LPN_ID))
                        inv_transfer_pick_detailModel.TO_LPN_ID = s_invrentory.LPN_ID;
                    else
                        inv_transfer_pick_detailModel.TO_LPN_ID = inv_transfer_DetailInfo.TO_LPN_ID;

                    if (CommonMethod.CheckIsNull(inv_transfer_DetailInfo.TO_CASE_ID))
                        inv_transfer_pick_detailModel.TO_CASE_ID = s_invrentory.CASE_ID;
                    else
                        inv_transfer_pick_detailModel.TO_CASE_ID = inv_transfer_DetailInfo.TO_CASE_ID;

                    inv_transfer_pick_detailModel.GUID = Guid.NewGuid().ToString("N");
                    #endregion
                    // The stored detail's allocated total grows by the same amount set on the pick
                    // row, keeping the two in step.
                    if (invTransferQty >= s_invrentory.AVAILABLE_QTY)
                    {
                        inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY += (s_invrentory.AVAILABLE_QTY);
                        inv_transfer_pick_detailModel.TRANSFER_QTY = s_invrentory.AVAILABLE_QTY;
                        invTransferQty -= s_invrentory.AVAILABLE_QTY;
                    }
                    else
                    {
                        inv_transfer_DetailInfo.TRANSFER_ALLOCATED_QTY += (invTransferQty);
                        inv_transfer_pick_detailModel.TRANSFER_QTY = invTransferQty;
                        invTransferQty = 0;
                    }
                    inv_transfer_pick_detailModel.TO_KEY_LOT = "";//应用后根据目标LPN
                    inv_transfer_pick_detailModel.TO_LOT = "";//应用后根据目标LPN
                    //数据校验
                    CommonMethod.CheckQty(inv_transfer_pick_detailModel);
                    //空值转换
                    CommonMethod.ConvertNULL(inv_transfer_pick_detailModel, true);
                    this.AutoFillModelData(inv_transfer_pick_detailModel);

                    // Unlike the rule path, the location check runs for each row before that row
                    // is inserted. A rejection therefore leaves earlier rows of this call already
                    // inserted and their stock call already made.
                    LocationService.LocValidateCheck(inv_transfer_pick_detailModel.TO_LOC, LocStrategyOperationType.OriginalInventoryMove, LocStrategyBusinessType.Transfer, new LocStrategyData()
                    {
                        Qty = inv_transfer_pick_detailModel.TRANSFER_QTY,
                        LpnId = inv_transfer_pick_detailModel.TO_LPN_ID,
                        CaseId = inv_transfer_pick_detailModel.TO_CASE_ID,
                        SkuId = inv_transfer_pick_detailModel.SKU_ID,
                        OwnerId = inv_transfer_pick_detailModel.OWNER_ID,
                        Loc = inv_transfer_pick_detailModel.TO_LOC,
                        KeyLot = inv_transfer_pick_detailModel.KEY_LOT,
                        OrderId = inv_transfer_pick_detailModel.TRANSFER_ID
                    }, item_Details);

                    // Each row is inserted through the repository, and its inventory effect is
                    // applied straight away with ExecuteSpInventory.
                    inv_transfer_pick_detailRepository.Insert(inv_transfer_pick_detailModel);
                    invTransHelper.ExecuteSpInventory(_unitofWork, inv_transfer_pick_detailModel, "inv_transfer_pick_detail", "N", InvOperationType.TransferAllocate, CommonMethod.GetDecValue(inv_transfer_pick_detailModel.TRANSFER_QTY), null);
                    if (invTransferQty <= 0) break;
                }
                #endregion

                // The line status is recomputed by GetInvTransferDetailStatus from the transfer
                // id, the line id and the updated detail. The detail is then saved with businessId
                // as its TRANSACTION_ID.
                inv_transfer_DetailInfo.TRANSFER_STATUS_SC = invCommonMethod.GetInvTransferDetailStatus(item.TRANSFER_ID, item.LINE_ID.ToString(), unity, inv_transfer_DetailInfo);
                inv_transfer_DetailInfo.TRANSACTION_ID = businessId;
                inv_transfer_detailRepository.Update(inv_transfer_DetailInfo);
            }
            #endregion
        }

        
    }
}
