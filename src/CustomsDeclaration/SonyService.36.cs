/*
 * Recomputes receipt and shipping-order weight and volume totals from detail quantities and SKU
 * data, builds apportion search parameters, checks payable and apportion state, and cancels
 * shipping orders in bulk by external order number. BatchCancelShippingOrder loads the orders,
 * their UDF, process and process-list rows up front. It can first mark orders that are already
 * shipped or scanned as handled. It then works through each external number, suppressing commits
 * until a single commit at the end. Two small predicates compare rows with the instance fields
 * _receipt and _transactionId, so those fields must be set before the predicates are used.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Broker;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.BatchWork;
using SCM.WMS7.Service.Outbound.BatchWork.Param;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound.BatchWork;
using SCM.WMS7.Service.Inbound.BatchWork.Param;
using SCM.WMS7.Service.Common.Processor.Param;
using Quantum.Applications;
using SCM.WMS7.DTO.Enum.BatchWork;
using SCM.WMS7.Service.CityDiscern.Worker;
using SCM.WMS7.Service.Client.RalmeVik;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.Validation.Param;
using SCM.WMS7.Service.Outbound.Apportion;
using Quantum.FrameWorkCore.ExceptionEx.Validation;
using SCM.WMS7.Service.Common.BatchOperation;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.Service.CustomsDeclaration.Tools;
using TelberioElectronicWaybill = SCM.Contract.Cloud.TelberioElectronicWaybill;
using static SCM.WMS7.DTO.Enum.InventoryStatus;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 客户对接服务
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 计算收获单  
        /// </summary>
        /// <param name="ids">ids</param>
        private void CalculateReceipt(List<string> ids)
        {
            //计算收货单
            List<receipt> receipts = _repo.GetByQuery<receipt>(a => ids.Contains(a.RECEIPT_ID));
            // All details for the requested receipts are read in one query and then split per
            // receipt in memory.
            List<receipt_detail> receiptDetails = _repo.GetByQuery<receipt_detail>(a => ids.Contains(a.RECEIPT_ID));
            // Owners and SKUs are filtered as two independent sets, so the result can hold extra
            // owner/SKU pairs; the lookup below matches on both keys to pick the right one.
            List<sku> skus = GetSkus(receiptDetails.Select(a => a.OWNER_ID).Distinct().ToList(), receiptDetails.Select(a => a.SKU_ID).Distinct().ToList());
            foreach (var id in ids)
            {
                // First has no fallback, so every id passed in must have a receipt row.
                receipt receipt = receipts.First(a => a.RECEIPT_ID == id);
                List<receipt_detail> details = receiptDetails.Where(a => a.RECEIPT_ID == id).ToList();
                // Example: details with EXPECTED_QTY 10 and 4, and SKU gross weights 2.5 and 1,
                // give 10*2.5 + 4*1 = 29; a null quantity or weight counts as 0.
                decimal totalGrossWgt = 0;
                decimal totalVolume = 0;
                foreach (receipt_detail detail in details)
                {
                    SCM.WMS7.Model.Models.sku sku = skus.FirstOrDefault(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID);
                    totalGrossWgt += (detail.EXPECTED_QTY.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault());
                    totalVolume += (detail.EXPECTED_QTY.GetValueOrDefault() * sku.VOLUME.GetValueOrDefault());
                }

                // The totals replace any earlier values rather than adding to them.
                receipt.TOTAL_GROSS_WGT = totalGrossWgt;
                receipt.TOTAL_VOLUME = totalVolume;
            }
            // One commit after the loop saves the new totals for every receipt together.
            _unitofWork.Commit(isSyncSave: true);
        }


        /// <summary>
        /// 计算出库单  
        /// </summary>
        /// <param name="ids">ids</param>
        private void CalculateShippingOrder(List<string> ids)
        {
            //计算出库单
            List<shipping_order> shippingOrder = _repo.GetByQuery<shipping_order>(a => ids.Contains(a.SHIPPING_ORDER_ID), true);
            // Same pattern as the receipt calculation, but driven by ORDER_QTY instead of
            // EXPECTED_QTY.
            List<shipping_order_detail> shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(a => ids.Contains(a.SHIPPING_ORDER_ID), true);
            List<sku> skus = GetSkus(shippingOrderDetails.Select(a => a.OWNER_ID).Distinct().ToList(), shippingOrderDetails.Select(a => a.SKU_ID).Distinct().ToList());
            foreach (var id in ids)
            {
                shipping_order order = shippingOrder.First(a => a.SHIPPING_ORDER_ID == id);
                List<shipping_order_detail> details = shippingOrderDetails.Where(a => a.SHIPPING_ORDER_ID == id).ToList();
                decimal totalGrossWgt = 0;
                decimal totalVolume = 0;
                foreach (shipping_order_detail detail in details)
                {
                    sku sku = skus.FirstOrDefault(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID);
                    // Example: ORDER_QTY 3 with GROSS_WGT 1.2 adds 3.6; with VOLUME 0.5 it adds
                    // 1.5 to the volume total.
                    totalGrossWgt += (detail.ORDER_QTY.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault());
                    totalVolume += (detail.ORDER_QTY.GetValueOrDefault() * sku.VOLUME.GetValueOrDefault());
                }

                order.TOTAL_GROSS_WGT = totalGrossWgt;
                order.TOTAL_VOLUME = totalVolume;
            }
            // Saves the recomputed totals of all the listed orders in one commit.
            _unitofWork.Commit(isSyncSave: true);
        }

        /// <summary>
        /// 获取产品
        /// </summary>
        /// <param name="ownerIds">货主ids</param>
        /// <param name="skuIds">产品ids</param>
        /// <returns></returns>
        private List<sku> GetSkus(List<string> ownerIds, List<string> skuIds)
        {
            // A SKU matches when its owner is in ownerIds and its SKU id is in skuIds, checked
            // independently, so callers must still pair them.
            return _repo.GetByQuery<sku>(a => ownerIds.Contains(a.OWNER_ID) && skuIds.Contains(a.SKU_ID), true);
        }

        /// <summary>
        /// 构建分摊管理查询
        /// </summary>
        /// <param name="payableIds">payableIds</param>
        /// <returns></returns>
        public Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters BuildApportionManagementSearch(List<string> payableIds)
        {
            // A page size of 9999 lets one page return up to 9999 apportion rows for the given
            // payables.
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters()
            {
                PageInfo =
                {
                    PageSize = 9999
                },
                QueryModel =
                {
                    Items =
                    {
                        new ConditionItem
                        {
                            // APPORTION_ID is matched against the payable ids with OneOf, so any
                            // apportion row whose id equals one of the payable ids is returned.
                            Field = "APPORTION_ID",
                            Method = QueryMethod.OneOf,
                            Value = payableIds
                        }
                    }
                }
            };
        }

        /// <summary>
        /// 检查分摊数据情况
        /// </summary>
        /// <param name="apportions">分摊数据集合</param>
        /// <param name="payableId">Id</param>
        private void CheckApportionManagement(List<ApportionManagementQueryDTO> apportions, string payableId)
        {
            // A single row whose status is not "10" blocks the whole payable; an empty list
            // passes.
            if (apportions.Any(a => a.APPORTION_STATUS != "10"))
            {
                throw new BusinessException("凭证" + payableId + "分摊数据非开放状态，无法撤销审核");
            }
        }

        /// <summary>
        /// 检查对账单状态
        /// </summary>
        /// <param name="payable">对账单</param>
        /// <param name="payableId">对账单ID</param>
        private void CheckPayable(billing_payable payable, string payableId)
        {
            // The null check comes first so that STATUS is never read from a missing payable.
            if (payable == null)
                throw new BusinessException("凭证" + payableId + "不存在");

            // Only payables whose STATUS equals 20 pass; every other status throws.
            if (payable.STATUS != 20)
                throw new BusinessException("凭证" + payableId + "状态必须是[审核]");
        }

        /// <summary>
        /// 批量取消出库单 只支持出库单状态为新建的情况下取消
        /// </summary>
        /// <param name="externalOrderIds">外部订单</param>
        /// <param name="isCheckOrderStatus">是否检查订单状态</param>
        public List<SCM.WMS7.DTO.Other.SyncResult> BatchCancelShippingOrder(List<string> externalOrderIds, bool isCheckOrderStatus)
        {
            // One external order number can map to several shipping orders, and all of them are
            // handled together below.
            List<shipping_order> shippingOrders = _repo.GetQueryableByQuery<shipping_order>(n => externalOrderIds.Contains(n.EXTERNAL_ORDER_ID)).ToList();

            List<string> orderIds = shippingOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();

            // UDF, process and process-list rows for every matched order are preloaded so the loop
            // never queries per order.
            List<shipping_udf> shippingUDFs = _repo.GetQueryableByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

            List<shipping_process> shippingProcesses = _repo.GetQueryableByQuery<shipping_process>(n => orderIds.Contains(n.ORDER_ID)).ToList();

            List<shipping_process_list> shippingProcessLists = _repo.GetQueryableByQuery<shipping_process_list>(n => orderIds.Contains(n.ORDER_ID)).ToList();

            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<DTO.Other.SyncResult>();

            // Reassigned for each external number to hold that number's orders.
            List<shipping_order> shoppingOrders = null;

            // Built only when isCheckOrderStatus is true; otherwise it stays null and is never
            // read.
            Dictionary<string, bool> isHandedOrder = null;

            bool isAvailable = true;

            if (isCheckOrderStatus)
            {

                isHandedOrder = new Dictionary<string, bool>();
                //检查是否扫描了出库单对应的物料
                List<shipping_pick_detail> pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

                // Orders in PartShipped or Shipped status count as handled without looking at
                // their pick details.
                int[] checkShippedStatus = { OrderStatus.PartShipped, OrderStatus.Shipped };
                foreach (var order in shippingOrders)
                {
                    string shippingOrderId = order.SHIPPING_ORDER_ID;

                    if (checkShippedStatus.Contains(order.ORDER_STATUS_SC))
                    {
                        isHandedOrder.Add(shippingOrderId, true);
                    }
                    else
                    {
                        List<shipping_pick_detail> innerPickDetails = pickDetails.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                        // Example: pick rows with ASYNC_QTY 0 and 0 and SHIPPED_QTY 0 and 3 sum to
                        // 3 shipped, so the order is marked handled.
                        if (innerPickDetails.Sum(n => n.ASYNC_QTY) > 0 || innerPickDetails.Sum(n => n.SHIPPED_QTY) > 0)
                        {
                            isHandedOrder.Add(shippingOrderId, true);
                        }
                        else
                        {
                            // An order with nothing synced or shipped is recorded as not handled
                            // and may still be cancelled.
                            isHandedOrder.Add(shippingOrderId, false);
                        }
                    }
                }
            }

            // Cancelled or closed orders end processing for their external number; processStatus
            // selects the process-list steps that are completed on cancel.
            List<int> invalidStatus = new List<int>() { OrderStatus.Cancelled, OrderStatus.Closed };
            List<int> processStatus = new List<int>() { OrderStatus.Cancelled };

            //禁止提交数据 
            this._unitofWorkWrap.ProhibitCommit();
            // If an external number appears twice in the input, orders the first pass set to
            // Cancelled make the second pass stop at the cancelled-or-closed check.
            foreach (string externalOrderId in externalOrderIds)
            {
                // Reset for each external number so a handled order from an earlier number does
                // not block this one.
                isAvailable = true;
                shoppingOrders = shippingOrders.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId).ToList();
                // A number with no matching orders still reports IS_OK "Y", with a not-found
                // message.
                if (shoppingOrders == null || !shoppingOrders.Any())
                {
                    results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId, ERROR_MSG = "数据不存在" });
                    continue;
                }

                // If any one of the number's orders is cancelled or closed, the number is reported
                // as OK and none of its orders are touched.
                if (shoppingOrders.Any(n => invalidStatus.Contains(n.ORDER_STATUS_SC)))
                {
                    results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId, ERROR_MSG = "数据已取消或关闭" });
                    continue;
                }

                if (isCheckOrderStatus)
                {
                    foreach (shipping_order order in shoppingOrders)
                    {
                        // ContainsKey keeps the lookup from throwing for an order missing from the
                        // dictionary.
                        if (isHandedOrder.ContainsKey(order.SHIPPING_ORDER_ID) && isHandedOrder[order.SHIPPING_ORDER_ID] == true)
                        {
                            isAvailable = false;
                            break;
                        }
                    }

                    if (isAvailable == false)
                    {
                        // This is the only branch that reports IS_OK "N": at least one order under
                        // the number is already handled.
                        results.Add(new DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = externalOrderId, ERROR_MSG = "DO已发货" });
                        continue;
                    }
                }

                // This marks SO_UDF34 = Y on the UDF rows of this external number's orders only,
                // after they have passed the shipped check.
                shippingUDFs.Where(n => shoppingOrders.Any(o => o.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID))?.ToList().ForEach(n => { n.SO_UDF34 = IsYOrN.Y.ToString(); });

                // Only New orders change status, but every order under the number gets IS_CANCEL
                // set and an operation log entry.
                foreach (shipping_order order in shoppingOrders)
                {

                    if (order.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        order.ORDER_STATUS_SC = OrderStatus.Cancelled;

                        // The full process list of the order goes to GetOperationFlowStatus, while
                        // the loop below changes only the rows whose step is Cancelled.
                        List<shipping_process_list> innerProcessList = shippingProcessLists.Where(n => n.ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                        foreach (shipping_process_list innerList in shippingProcessLists.Where(n => n.ORDER_ID == order.SHIPPING_ORDER_ID && processStatus.Contains(n.EXECUTE_OPSTEP_SC)).ToList())
                        {
                            // Cancel-step rows are set to Complete, with begin and end times taken
                            // at the moment of cancellation.
                            innerList.PROCESS_STATUS = ProcessStatus.Complete;

                            innerList.EXECUTE_B_DATE = DateTime.Now;
                            innerList.EXECUTE_E_DATE = DateTime.Now;
                        }

                        // The order's process row has its operation flow recomputed from the
                        // updated process list.
                        shipping_process process = shippingProcesses.FirstOrDefault(n => n.ORDER_ID == order.SHIPPING_ORDER_ID);

                        process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, innerProcessList, DataConstants.OT, false);
                    }

                    // IS_CANCEL is set whether or not the status changed, since only New orders
                    // get Cancelled status above.
                    order.IS_CANCEL = IsYOrN.Y.ToString();
                    // Records the cancel operation (Outbound_000112) for the order through the
                    // shared outbound helper, using the same unit-of-work wrapper whose commits
                    // are suspended.
                    this._outboundCommonMethod.ShippingOrderOperationNew(order.SHIPPING_ORDER_ID,
                                string.Empty,
                                OutboundOperationType.Outbound_000112,
                                "{1}{2}",
                                $"{ResouseKeyConstant.BaseInfoService_000066},{OutboundOperationType.Outbound_000112}",
                                _unity, this._unitofWork, null, null,
                                "SHIPPING_ORDER", this._unitofWorkWrap);
                }
                // Reached only when the order loop has run, so success is reported for the whole
                // external number.
                results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId });
            }
            //允许提交数据 
            this._unitofWorkWrap.ResetCommit();
            // After ResetCommit lifts the ProhibitCommit set before the loop, this one commit
            // saves the cancellations, UDF flags, process updates and logs of all external numbers
            // together.
            this._unitofWorkWrap.Commit();
            // Results hold one entry per input external number, duplicates included, in input
            // order.
            return results;
        }

        #region 工序缓存基础数据

        /// <summary>
        /// 工序异常工单描述
        /// </summary>
        class SonyOrderOperationDesc
        {
            /// <summary>
            /// 截单
            /// </summary>
            [Description("截单")]
            public const string CuttingOrder = nameof(CuttingOrder);

            /// <summary>
            /// 抽单
            /// </summary>
            [Description("抽单")]
            public const string WaveRecallOrder = nameof(WaveRecallOrder);
        }

        #endregion

        #region 匿名方法

        /// <summary>
        /// receipt_detail的核对
        /// </summary>
        /// <param name="n">receipt_detail类型</param>
        /// <returns>布尔值</returns>
        private bool IsCurrentReceiptDetail(v_receipt_detail_list n)
        {
            // Compares with the instance field _receipt, which must be assigned before this
            // predicate is used.
            return n.RECEIPT_ID == this._receipt.RECEIPT_ID;
        }
        /// <summary>
        /// inv_transfer的核对
        /// </summary>
        /// <param name="n">inv_transfer类型</param>
        /// <returns>布尔值</returns>
        private bool IsCurrentTransfer(inv_transfer n)
        {
            // Compares with the instance field _transactionId, which must be assigned before this
            // predicate is used.
            return n.TRANSFER_ID == this._transactionId;
        }
        #endregion

        /// <summary>
        /// 处理器信息对象
        /// </summary>
        private class ProcessorInfo
        {
            /// <summary>
            /// 与工单工序状态比较的工序状态标志
            /// </summary>
            public int Step { get; set; }

            /// <summary>
            /// 处理器的工序状态列表
            /// </summary>
            public List<int> Status { get; set; }

            /// <summary>
            /// 处理器对象
            /// </summary>
            public OutboundProcessor Processor { get; set; }

            /// <summary>
            /// 是否需要执行处理器
            /// </summary>
            public bool IsExec { get; set; }
        }
    }
}
