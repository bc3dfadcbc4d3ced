/*
 * Marks BOM child components as shipped once the BOM's main component has been shipped, one
 * shipping order at a time. Pick rows that carry a BOM SKU in LOT_ATTR01 are loaded in bulk, along
 * with their pick details, the BOM definitions and the orders with their lines. Each order is then
 * handled under a "Shipping" lock in its own database transaction. For each BOM group whose main
 * component already has a PICK_UDF10 mark, unshipped child pick details are flagged, their
 * quantities move into the order lines' shipped totals, and raw SQL rolls the line totals up to
 * the order header. Each processed order adds one SyncResult: Y on commit, N with the error
 * message after rollback.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Enum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Order;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Dto.Config;
using SCM.WMS7.DTO.Dto.Outbound.Order;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.EFEx;
using MySqlConnector;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// BOM拣配后执行BOM组合拣配发货任务
        /// </summary>
        /// <param name="orderIds"></param>
        public List<SyncResult> ProcessBomPickInfo(List<string> orderIds)
        {
            // Set before any order is processed. Like _orderId, _order, _ownerId and _bomSkuId
            // below, it is an instance field, so its value remains after the method returns.
            _isBomShipped = true;
            var rlt = new List<SyncResult>();
            //筛选订单BOM拣配信息
            var pickInfos = _repo.GetByQuery<v_shipping_pick_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.LOT_ATTR01), true, false);
            // These are the pick ids of rows whose LOT_ATTR01 holds a BOM SKU, and only their pick
            // details are loaded.
            var pickIds = pickInfos.Select(n => n.PICK_ID);
            var pickDetailInfos = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, false);
            if (!pickDetailInfos.Any())
            {
                // With no pick details at all, the result list comes back empty, with no entry for
                // any order.
                return rlt;
            }
            var bomIds = pickInfos.Select(n => n.LOT_ATTR01).Distinct().ToList();
            //维度：订单+BOM品号ID
            var boms = _repo.GetByQuery<bom_detail>(n => bomIds.Contains(n.SKU_ID), true, false);

            // Orders and their lines are fetched once for all requested ids and filtered in memory
            // for each order later.
            var orderInfos = _repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            var allOrderLineIds = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);

            foreach (var orderId in orderIds)
            {
                string lockKey = "Shipping"; string lockSubKey = orderId;


                // The transaction is opened inside the lock scope, so the lock covers every write
                // made for this order.
                using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(lockKey, lockSubKey))
                {
                    quantumLockManager.SetWhId(_whModel.WH_GID);
                    quantumLockManager.Lock();
                    _orderId = orderId;
                    // First runs outside the try, so an id without a shipping_order row throws out
                    // of the method instead of producing an N result.
                    _order = orderInfos.First(n => n.SHIPPING_ORDER_ID == _orderId);
                    _ownerId = _order.SKU_OWNER_ID;

                    using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // There is one group per BOM SKU, and each BOM in an order is checked
                            // on its own.
                            var pickingDetailInfo = pickInfos.Where(n => n.SHIPPING_ORDER_ID == _orderId).GroupBy(n => n.LOT_ATTR01);
                            foreach (var boxes in pickingDetailInfo)
                            {

                                _bomSkuId = boxes.Key;
                                var bomDetailInfos = boms.Where(n => n.SKU_ID == _bomSkuId);
                                var mainSkuIds = bomDetailInfos.Where(n => n.IS_MAIN_CONPONENT == "Y").Select(n => n.COMPONENT_SKU_ID);
                                if (!mainSkuIds.Any())
                                {
                                    continue;
                                }
                                var tempPickIds = boxes.Select(n => n.PICK_ID);

                                var tempPickDetailInfos = pickDetailInfos.Where(n => tempPickIds.Contains(n.PICK_ID)).ToList();
                                // A main-component detail counts as shipped when PICK_UDF10 holds
                                // any non-empty value. Without such a row the children are left
                                // untouched.
                                var isMainSkuShipped = tempPickDetailInfos.Where(n => mainSkuIds.Contains(n.SKU_ID) && !string.IsNullOrEmpty(n.PICK_UDF10)).ToList();
                                //主配件形成拣配执行拣配任务
                                if (!isMainSkuShipped.Any())
                                {
                                    continue;
                                }
                                //更新子配件拣货信息
                                var noMainSkuIds = bomDetailInfos.Where(n => n.IS_MAIN_CONPONENT == "N").Select(n => n.COMPONENT_SKU_ID);
                                // Only child rows that are still unmarked and have a positive
                                // PICKED_QTY are shipped, so rerunning the method does not add
                                // their quantities twice.
                                var notShippedDetail = tempPickDetailInfos.Where(n => noMainSkuIds.Contains(n.SKU_ID)
                                && string.IsNullOrEmpty(n.PICK_UDF10) && n.PICKED_QTY > 0).ToList();
                                if (!notShippedDetail.Any())
                                {
                                    continue;
                                }
                                //订单拣配信息-》拣配汇总
                                var pickDetailDict = new Dictionary<shipping_pick_detail, decimal>();
                                foreach (var item in notShippedDetail)
                                {
                                    // The dictionary is keyed by the tracked entity. Each value is
                                    // the picked quantity captured before any update, with null
                                    // taken as zero.
                                    pickDetailDict.Add(item, item.PICKED_QTY.GetValueOrDefault());
                                }
                                var lineInfos = pickDetailDict.Keys.GroupBy(n => n.ORDER_LINE_ID);
                                var lineids = lineInfos.Select(s => s.Key).ToList();
                                var orderDetailInfos = allOrderLineIds.Where(q => q.SHIPPING_ORDER_ID == orderId && lineids.Contains(q.LINE_ID)).ToList();
                                foreach (var item in lineInfos)
                                {
                                    var linePickDetails = item.ToList();
                                    //拣配数量累加
                                    linePickDetails.ForEach(f =>
                                    {
                                        // PICK_UDF10 becomes "Shipped", which excludes the row
                                        // from the unshipped filter on later runs.
                                        f.ASYNC_QTY += pickDetailDict[f];
                                        f.PICK_UDF10 = OrderStatus.Shipped.ToString();

                                        AutoFillModelData(f);
                                        _repo.Update(f);
                                    });
                                    //发货数量累加
                                    var pickSumQty = linePickDetails.Sum(s => pickDetailDict[s]);
                                    // First throws if a pick detail points at a line outside this
                                    // order, and the catch then rolls back the whole order.
                                    var orderDetailInfo = orderDetailInfos.First(f => f.LINE_ID == item.Key);
                                    orderDetailInfo.SHIPPED_QTY += pickSumQty;

                                    // The shipped sum moves out of the line's PICKED_QTY. With
                                    // PICKED_QTY 5 and sum 3, the line takes GetDecReduce(5, 3).
                                    // With PICKED_QTY 3 and sum 5, the else branch sets it to
                                    // zero.
                                    if (orderDetailInfo.PICKED_QTY > 0)
                                    {
                                        if (orderDetailInfo.PICKED_QTY > pickSumQty)
                                        {
                                            orderDetailInfo.PICKED_QTY = CommonMethod.GetDecReduce(orderDetailInfo.PICKED_QTY, pickSumQty);
                                            pickSumQty = 0;
                                        }
                                        else
                                        {
                                            //订单明细拣配数量重置
                                            pickSumQty = CommonMethod.GetDecReduce(pickSumQty, orderDetailInfo.PICKED_QTY);
                                            orderDetailInfo.PICKED_QTY = 0;
                                        }
                                    }
                                    // item.Key.Value assumes that every grouped pick detail has an
                                    // ORDER_LINE_ID.
                                    orderDetailInfo.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(orderId, item.Key.Value, _unity, orderDetailInfo);

                                    AutoFillModelData(orderDetailInfo);
                                    _repo.Update(orderDetailInfo);
                                }

                                // Pending line updates are written before the raw SQL runs,
                                // because that SQL sums SHIPPING_ORDER_DETAIL in the database. All
                                // of this still happens inside the open transaction.
                                _unitofWork.Commit();

                                // The status is captured before the SQL changes it, so the process
                                // update below receives both the old and the new status.
                                int beforeStatus = _order.ORDER_STATUS_SC;

                                //更新订单表
                                _repo.ExecuteSqlCommand(@"UPDATE SHIPPING_ORDER AS a JOIN (SELECT SUM(ALLOCATED_QTY) AS ALLOCATED_QTY, SUM(PICKED_QTY) AS PICKED_QTY,SUM(SHIPPED_QTY) AS SHIPPED_QTY FROM SHIPPING_ORDER_DETAIL WHERE SHIPPING_ORDER_ID = @orderId) AS b
                                SET a.TOTAL_ALLOCATED_QTY = b.ALLOCATED_QTY, a.TOTAL_PICKED_QTY = b.PICKED_QTY, a.TOTAL_SHIPPED_QTY = b.SHIPPED_QTY
                                , a.ORDER_STATUS_SC = CASE WHEN b.SHIPPED_QTY > 0 AND b.SHIPPED_QTY >= a.TOTAL_ORDER_QTY THEN 60 ELSE 55 END,
                                UPDATED_BY = @updatedBy,UPDATED_DATE = NOW()
                                WHERE a.SHIPPING_ORDER_ID = @orderId",
                                    new MySqlParameter("@orderId", orderId),
                                    new MySqlParameter("@updatedBy", LoginUser.UserID));

                                // The SQL bypasses change tracking, so the entity is reloaded to
                                // pick up the recomputed totals and status. The status is 60 when
                                // the shipped quantity is positive and reaches TOTAL_ORDER_QTY,
                                // otherwise 55.
                                _repo.Reload(_order);

                                //订单明细状态-》订单状态
                                var rltOrderStatusError = _outboundCommonMethod.UpdateShippingOrderProcess(_order.SHIPPING_ORDER_ID, _order, beforeStatus, _order.ORDER_STATUS_SC,
                            OrderOptionStep.Shipping, _unity);

                                // A non-empty message from the process update becomes an
                                // exception, so the catch rolls back this order.
                                if (!string.IsNullOrEmpty(rltOrderStatusError))
                                {
                                    throw new BusinessException(rltOrderStatusError);
                                }


                            }
                            // This is reached even when every BOM group was skipped, so such an
                            // order still reports Y.
                            _unitofWork.Commit();
                            transaction.Commit();

                            rlt.Add(new SyncResult { IS_OK = "Y", DATA_ID = _orderId });
                        }

                        catch (Exception ex)
                        {
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception rollbackex)
                            {
                                // A failed rollback is only logged, and the original error still
                                // becomes the order's N result.
                                LogEx.LogDebug(rollbackex.Message);
                            }
                            // Clears the entities the failed order left modified, so a later
                            // order's commit through the shared context does not write them.
                            _unitofWork.DataContext.ChangeTracker.Clear();

                            rlt.Add(new SyncResult { IS_OK = "N", DATA_ID = _orderId, ERROR_MSG = ex.Message });

                        }
                    }
                }
            }
            // The list holds one result per processed order, in the order of orderIds.
            return rlt;
        }

    }
}
