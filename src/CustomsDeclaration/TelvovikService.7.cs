/*
 * Removes open order lines of pallet SKUs from a shipping order, together with their unpicked
 * stockup rows, lots and UDF rows, and also checks a scanned case id against an LPN detail.
 * ShippingOrderPalletStockupPick takes an order-level lock, validates the request against cached
 * owner and order data, and then changes state in a fixed order. It first subtracts the removed
 * lines from the order totals. It then re-derives the order status from the remaining lines and
 * batch-deletes the rows. All of these changes are committed once at the end.
 */
using Quantum.Framework;
using Quantum.Framework.Interception.Caching;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonDataBase;
using Quantum.FrameWorkCore.DataSourceEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exception;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkView.AjaxResolve;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cahces;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.ExternData;
using SCM.WMS7.Service.IService.Grid;
using SCM.WMS7.Service.IService.Inventory;
using SCM.WMS7.Service.IService.Process;
using SCM.WMS7.Service.IService.Stockup;
using SCM.WMS7.Service.IService.UserCenter;
using SCM.WMS7.Service.IService.WebApi;
using SCM.WMS7.Service.IService.Wms.Common;
using SCM.WMS7.Service.IService.Wms.Common.Validity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        public void ShippingOrderPalletStockupPick(string shippingOrderId, List<ShippingWaveStockupDTO> stockups, decimal qty)
        {
            #region 锁 与 参数验证
            // The lock is keyed by the operation name and the shipping order id, uses the NoWait
            // condition, is scoped to the current warehouse and is held for the whole using block.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<OrderOperationDesc>("ShippingStockupExec",
                                                    shippingOrderId, null,
                                                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();

                // Owner and SKU are taken from the first stockup only, so every stockup is
                // expected to share them; an empty list fails here on the index.
                string ownerId = stockups[0].OWNER_ID;
                string skuId = stockups[0].SKU_ID;
                var cache = _unity.Resolve<CacheOwnerInfo>();
                cache.RegisterSku(ownerId, skuId);

                List<decimal> orderLineIds = stockups.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList();
                var relateData = _unity.Resolve<CacheShippingOrderRelatedData>();
                // All order lines are loaded into the related-data cache, so the lines that remain
                // can be read when the new status is decided.
                relateData.Register(shippingOrderId, n => true);

                var sku = cache.GetSku(ownerId, skuId);
                // The class id is trimmed and upper-cased before comparing, so " pallet" passes; a
                // null class id yields null and is rejected.
                if ("PALLET" != sku.SKU_CLASS_ID?.Trim()?.ToUpper()) throw new BusinessException("此接口不支持非托盘货品");

                // Only a qty of exactly 0 is accepted; the value is not used after this check.
                if (qty != 0) throw new BusinessException("此接口不支持非0参数");

                var details = relateData.GetDetails(orderLineIds);
                var stockupDetails = relateData.GetStockupDetails().Where(n => orderLineIds.Contains(n.ORDER_LINE_ID.Value)).ToList();
                // Rejects the request if the lines have no stockup rows or any stockup row already
                // has picked quantity.
                if (!stockupDetails.Any() || stockupDetails.Any(n => n.PICKED_QTY > 0))
                {
                    throw new BusinessException("备货明细不存在或已拣货");
                }

                // Only lines whose status is at most New may be removed.
                if (details.Any(n => n.ORDER_STATUS_SC > OrderStatus.New))
                {
                    throw new BusinessException("订单明细状态非开放");
                }


                var order = relateData.GetOrder();

                #endregion

                // Commits are held off while totals, status and deletions are applied, so the
                // single Commit below writes them together.
                _unitOfWorkWrap.ProhibitCommit();

                // Must run before the status step, which compares remaining sums against the
                // already reduced TOTAL_ORDER_QTY.
                UpdateOrderQty(order, details);
                DeleteOrderDetailProcessOrderStatus(relateData, orderLineIds);

                // Stockup, UDF and lot rows of the removed lines are deleted before the detail
                // rows themselves.
                _repo.BatchDelete<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.ORDER_LINE_ID.Value));
                _repo.BatchDelete<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID));
                _repo.BatchDelete<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID));
                _repo.BatchDelete<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID));

                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// Advances the order status when the lines left after removal already cover the reduced
        /// order quantity, and completes the matching process steps.
        /// </summary>
        private void DeleteOrderDetailProcessOrderStatus(CacheShippingOrderRelatedData relateData, List<decimal> orderLineIds)
        {
            var details = relateData.GetDetails().Where(n => !orderLineIds.Contains(n.LINE_ID)).ToList();
            var order = relateData.GetOrder();
            var oldStatus = order.ORDER_STATUS_SC;
            switch (order.ORDER_STATUS_SC)
            {
                case 25:
                    // Example: total 100, a removed line of 40 leaves a total of 60; if the
                    // remaining lines have picked 60, status 25 becomes 30, otherwise it stays at
                    // 25.
                    order.ORDER_STATUS_SC = details.Sum(n => n.PICKED_QTY) == order.TOTAL_ORDER_QTY ? 30 : oldStatus; break;
                case 55:
                    order.ORDER_STATUS_SC = details.Sum(n => n.SHIPPED_QTY) == order.TOTAL_ORDER_QTY ? 60 : oldStatus; break;
                case 15:
                    order.ORDER_STATUS_SC = details.Sum(n => n.ALLOCATED_QTY) == order.TOTAL_ORDER_QTY ? 20 : oldStatus; break;
            }
            // Process records are touched only when the status actually changed.
            if (oldStatus != order.ORDER_STATUS_SC)
            {
                var now = DateTime.Now;
                var processes = relateData.GetAllProcess();
                var process = relateData.GetOrderProcess();
                // Every step up to the new status that is not yet complete is closed with the same
                // timestamp.
                foreach (var item in processes.Where(n => n.EXECUTE_OPSTEP_SC <= order.ORDER_STATUS_SC && n.PROCESS_STATUS < ProcessStatus.Complete))
                {
                    item.EXECUTE_E_DATE = now;
                    item.PROCESS_STATUS = ProcessStatus.Complete;
                }
                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, processes, "OT");
            }
        }

        /// <summary>
        /// Subtracts the removed lines' sums from each order total through GetDecReduce.
        /// </summary>
        private void UpdateOrderQty(shipping_order order, List<shipping_order_detail> details)
        {
            order.TOTAL_CASE_QTY = CommonMethod.GetDecReduce(order.TOTAL_CASE_QTY, details.Sum(n => n.CASE_QTY));
            order.TOTAL_AMOUNT = CommonMethod.GetDecReduce(order.TOTAL_AMOUNT, details.Sum(n => n.TOTAL_AMOUNT));
            order.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(order.TOTAL_GROSS_WGT, details.Sum(n => n.TOTAL_GROSS_WGT));
            order.TOTAL_NET_WGT = CommonMethod.GetDecReduce(order.TOTAL_NET_WGT, details.Sum(n => n.TOTAL_NET_WGT));
            order.TOTAL_VOLUME = CommonMethod.GetDecReduce(order.TOTAL_VOLUME, details.Sum(n => n.TOTAL_VOLUME));
            // SKU_COUNT is reduced by the number of distinct SKUs among the removed lines.
            order.SKU_COUNT = CommonMethod.GetDecReduce(order.SKU_COUNT, details.Select(n => n.SKU_ID).Distinct().Count());
            order.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(order.TOTAL_ORDER_QTY, details.Sum(n => n.ORDER_QTY));
            order.TOTAL_STOCKUP_QTY = CommonMethod.GetDecReduce(order.TOTAL_STOCKUP_QTY, details.Sum(n => n.STOCKUP_QTY));
        }


        /// <summary>
        /// Throws a BusinessException when the case id cannot be matched to the LPN detail, its SKU
        /// or the stockup lots.
        /// </summary>
        private void CheckLpnDetailCaseId(List<shipping_order_detail> details, List<shipping_stockup_detail> stockupDetails, lpn_detail currentLpnDetail, string caseId, string skuId)
        {
            if (currentLpnDetail == null)
            {
                // Without an LPN detail, the case id is accepted if it starts with "69" or "069",
                // equals "5" or equals the SKU id; caseId must be non-null here.
                if (caseId.StartsWith("69") || caseId.StartsWith("069") || caseId == "5" || skuId == caseId) return;
                throw new BusinessException(C.R("CASE_ID") + caseId + ",不存在");
            }

            // An LPN detail for a different SKU is rejected with code PCK00001.
            if (currentLpnDetail.SKU_ID != skuId)
            {
                throw new BusinessException(C.R("WebApi2ndService_000026"), "PCK00001");
            }

            if (!(stockupDetails).IsEmpty())
            {
                stockupDetails.ForEach(q =>
                {
                    // Only stockup rows with an external lot are checked, and each must match the
                    // LPN's SAP_LOT_NO.
                    if (!string.IsNullOrEmpty(q.EXTERNAL_LOT) && currentLpnDetail.SAP_LOT_NO != q.EXTERNAL_LOT)
                    {
                        throw new BusinessException(C.R("WebApi2ndService_000027!"), "PCK00001");
                    }
                });
            }
        }
    }
}
