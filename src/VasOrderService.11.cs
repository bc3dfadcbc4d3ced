/*
 * Allocates inventory to a value-added-service order line by walking the lines of an allocation
 * rule, and picks the stockup rule that governs the line's SKU. VasOrderAllocateRuleAllocate
 * builds one query per matching rule line and first reduces other shipping orders' stockup
 * quantities by what those orders already have allocated. For each rule line it reads matching
 * inventory and lets an allocation processor choose records, turning each nonzero result into a
 * vas_pick_detail until the remaining quantity reaches zero. Every pick is booked as an Allocate
 * inventory transaction, and all picks are batch-inserted at the end. If nothing is allocated, a
 * BusinessException is thrown and nothing is inserted.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Integration.IService;
using SCM.WMS7.Service.Integration;
using Quantum.Framework.Infrastructure.DependencyManagement;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.QueryDTO;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : VAS.BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 增值服务 分配规则查找库存
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <param name="orderModel">增值服务单</param>
        /// <param name="detailModel">增值服务明细</param>
        /// <param name="unity">工作环境</param>
        /// <param name="_unitofWork">事务</param>
        /// <param name="otherStockupDetails">其他单明细</param>
        /// <param name="crud">增删改数据库连接类</param>
        /// <param name="allocatedQty">已分配数量</param>
        private void VasOrderAllocateRuleAllocate(string allocateRuleId, vas_order orderModel, vas_order_detail detailModel, decimal Surplus,  IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            List<shipping_stockup_detail> otherStockupDetails, CrudRepositoryBase crud,out decimal allocatedQty, ref StringBuilder processInvSql)
        {
            // The out parameter must be set on every path; it then accumulates the ALLOCATED_QTY
            // of each pick created below.
            allocatedQty = 0;
            OutboundCommonMethod Method = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction Function = unity.Resolve<OutboundFunction>();
            //初始化缓存
            Common.CacheOwnerInfo cacheOwner = unity.Resolve<Common.CacheOwnerInfo>();
            Common.Cache.CacheRuleInfo cacheRule = unity.Resolve<Common.Cache.CacheRuleInfo>();
            //要保存分配出的拣货明细
            List<vas_pick_detail> resultPickList = new List<vas_pick_detail>();
            // One processor serves the whole call: the SKU and pack are set once, and the strategy
            // and locations are reset for each rule line.
            Setting.AllocateRule.AllocateInvProcessor processor = unity.Resolve<Setting.AllocateRule.AllocateInvProcessor>();
            //匹配分配规则明细
            Dictionary<allocate_rule_detail, string> wheres = Method.AllocateDetailMethod(allocateRuleId, detailModel, Surplus, unity, _unitofWork, "", null, "", "", "Allocate", null, null, null);
            if (wheres != null)
            {
                // SKU_OWNER_ID takes precedence over OWNER_ID, the same fallback GetStockupRuleId
                // uses.
                processor.SetSku(detailModel.SKU_OWNER_ID ?? detailModel.OWNER_ID, detailModel.SKU_ID);
                processor.SetOptions(new Setting.AllocateRule.AllocateInvOptions
                {
                    PackId = detailModel.PACK_ID
                });
                if (otherStockupDetails.Count > 0)
                {
                    List<string> osiids = otherStockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    List<decimal?> osilineids = otherStockupDetails.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                    // The query filters order ids and line ids independently, so it can return
                    // picks whose order and line come from different stockup details; the per-item
                    // filter below pairs them again.
                    List<shipping_pick_detail> picks = crud.GetByQuery<shipping_pick_detail>(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID), true, false);
                    if (picks.Count > 0)
                    {
                        // Shared across the loop and keyed by order id and line id joined by "|",
                        // so repeated order/line pairs resolve through one entry.
                        var deducted = new Dictionary<string, decimal>();
                        foreach (var osiitem in otherStockupDetails)
                        {
                            var pickItem = picks.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                            if (pickItem != null && pickItem.ToList().Count > 0)
                            {
                                // STOCKUP_QTY is changed in place, so StockVinventoryNew later
                                // sees the reduced figure for these details.
                                osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, pickItem.Sum(s => s.ALLOCATED_QTY));
                            }
                        }
                    }
                }
                // Carries the inner loop's stop out to the rule-line loop once Surplus reaches
                // zero.
                var isBreak = false;
                foreach (var where in wheres)//循环分配规则明细
                {
                    // Validity is checked against the current Surplus, which shrinks as earlier
                    // rule lines allocate.
                    if (processor.IsValid(where.Key, Surplus))
                    {
                        var vinvs = _unitofWork.DataContext.GetDataObjectList<vinventory>(where.Value);
                        // The stockup rule detail yields the track fields that StockVinventoryNew
                        // uses, together with the other stockup details, to return each inventory
                        // record with a quantity.
                        var stockupRuleDetailID = Function.GetStockupRuleDetail(this.GetStockupRuleId(cacheOwner, detailModel), cacheRule);
                        //查出库存列表
                        var trackFields = Function.GetTrackFields(stockupRuleDetailID);
                        var invs = Function.StockVinventoryNew(vinvs, otherStockupDetails, trackFields, true);
                        if (invs != null && invs.Any())//有库存
                        {
                            var resultList = invs.SelectMany(s => s.Value).Select(a => new { Vinv = a.Key, InvQty = a.Value }).ToList();
                            // AVAILABLE_QTY is overwritten with the returned quantity, so the
                            // strategy, the processor and the Surplus comparison below all work on
                            // it rather than on the raw view value.
                            resultList.ForEach(f => f.Vinv.AVAILABLE_QTY = f.InvQty);
                            vinvs = resultList.Select(s => s.Vinv).ToList();
                            vinvs = Function.AllocateStrategyCustomizedProcess(vinvs, where.Key.ALLOCATE_STRATEGY_ID, unity);
                            processor.SetAllocateStrategy(CacheMethod.GetAllocateStrategy(where.Key.ALLOCATE_STRATEGY_ID, unity), Surplus);
                            processor.SetLocation(CacheMethod.GetLocations(vinvs.Select(s => s.LOC).ToList(), unity));
                            // Surplus is rounded to six decimals away from zero, e.g. 2.0000005
                            // becomes 2.000001.
                            var lg = processor.AllocateInv(where.Key, vinvs, Math.Round(Surplus, 6, MidpointRounding.AwayFromZero));
                            lg.Sum(s => s.Inv.AVAILABLE_QTY);
                            foreach (var invData in lg)
                            {
                                var inv = invData.Inv;
                                // Records the processor gave no quantity are skipped; otherwise
                                // AllocatedQty only decides inclusion, and the pick size comes
                                // from AVAILABLE_QTY and Surplus.
                                if (invData.AllocatedQty != 0)
                                {
                                    //分配出一条明细
                                    vas_pick_detail singlePick = CommonMethod.MapData<vas_order_detail, vas_pick_detail>(detailModel, new vas_pick_detail(), null, "", true, false, true, false);
                                    LogEx.LogInfo("分配规则组织分配明细1:" + JsonConvert.JsonSerializer(singlePick));
                                    singlePick.Extend(inv);
                                    LogEx.LogInfo("分配规则组织分配明细2-1:" + JsonConvert.JsonSerializer(inv));
                                    LogEx.LogInfo("分配规则组织分配明细2-2:" + JsonConvert.JsonSerializer(singlePick));
                                    singlePick.VAS_STATUS_SC = VasStatus.New;
                                    singlePick.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                                    // Example: with Surplus 10 and AVAILABLE_QTY 4 the pick takes
                                    // 4 and Surplus becomes 6; a next record holding 8 gets a pick
                                    // of 6, Surplus reaches 0 and both loops stop.
                                    if (Surplus >= inv.AVAILABLE_QTY)
                                    {
                                        detailModel.VAS_ALLOCATED_QTY = detailModel.VAS_ALLOCATED_QTY + inv.AVAILABLE_QTY;
                                        singlePick.ALLOCATED_QTY = inv.AVAILABLE_QTY;
                                        Surplus = Surplus - inv.AVAILABLE_QTY.Value;
                                    }
                                    else
                                    {
                                        detailModel.VAS_ALLOCATED_QTY = detailModel.VAS_ALLOCATED_QTY + Surplus;
                                        singlePick.ALLOCATED_QTY = Surplus;
                                        Surplus = 0;
                                    }
                                    // The stock moves to the order's VAS location while keeping
                                    // its LPN and case.
                                    singlePick.TO_LOC = orderModel.VAS_LOC;
                                    singlePick.TO_LPN_ID = singlePick.LPN_ID;
                                    singlePick.TO_CASE_ID = singlePick.CASE_ID;
                                    singlePick.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
                                    // A new pick starts with nothing picked or processed.
                                    singlePick.PICKED_QTY = 0;
                                    singlePick.VASED_QTY = 0;
                                    allocatedQty = allocatedQty + singlePick.ALLOCATED_QTY.Value;
                                    singlePick.CheckQty();
                                    singlePick.ConvertNULL(true);
                                    AutoFillModelData(singlePick);
                                    LogEx.LogInfo("分配规则组织分配明细3:" + JsonConvert.JsonSerializer(singlePick));
                                    resultPickList.Add(singlePick);
                                    // 分配库存
                                    _invTransRecord.ExecuteSpInventory(_unitOfWork, singlePick, "vas_pick_detail", "N", InvOperationType.Allocate, singlePick.ALLOCATED_QTY.GetDecValue(), updateSql: processInvSql);
                                    if (Surplus == 0)
                                    {
                                        isBreak = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (isBreak)
                        {
                            break;
                        }
                    }
                }

            }
            // Reached also when every rule line was invalid or had no stock, not only when wheres
            // was null.
            if (!resultPickList.Any())
            {
                throw new BusinessException(C.R("Outbound_000183"));
            }

            // All picks from every rule line are written in one batch after allocation finishes.
            crud.BatchInsert(resultPickList.ToArray());
        }

        /// <summary>
        /// 从货主库存规则中 读取库存锁定规则
        /// </summary>
        private string GetStockupRuleId(CacheOwnerInfo ownerInfo, vas_order_detail detail)
        {
            string stockupRuleId = null;
            // Both lookups use the SKU owner when set, else the order-line owner.
            sku_rule skuRule = ownerInfo.GetSkuRule(detail.SKU_OWNER_ID ?? detail.OWNER_ID, detail.SKU_ID);
            owner ownerModel = ownerInfo.GetOwner(detail.SKU_OWNER_ID ?? detail.OWNER_ID, false);
            // A non-empty stockup rule on the SKU rule wins; the owner's applies only as fallback,
            // and null is returned when neither has one.
            if (skuRule != null && !string.IsNullOrEmpty(skuRule.STOCKUP_RULE_ID))
            {
                stockupRuleId = skuRule.STOCKUP_RULE_ID;
            }
            else if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.STOCKUP_RULE_ID))
            {
                stockupRuleId = ownerModel.STOCKUP_RULE_ID;
            }
            return stockupRuleId;
        }
    }


}
