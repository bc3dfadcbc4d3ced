/*
 * Resolves a scanned barcode to the matching detail lines of receipt or shipping orders. It also
 * runs manual allocation, then picking and optionally shipping, for one shipping order. Those
 * processors share one cached related-data object, and each stage's PickDetails output becomes the
 * next stage's input. The remaining helpers support creating shipping orders. They zero the header
 * and DTO totals, delete detail lines together with their constraint, lot and udf rows, and set
 * the default source and status.
 */
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.FlowAbstract;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.ValueConvert.ValueConvert.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Transactions;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 订单服务
    /// </summary>
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// 获取需要打印的物理条码
        /// </summary>
        /// <param name="currentOrderType">当前操作类型：true 入库，false 出库</param>
        /// <param name="OrderId">订单单号</param>
        /// <param name="SkuBarCode">扫描条码</param>
        /// <returns></returns>
        public object QueryProductBarcode(bool currentOrderType, List<string> OrderId, string SkuBarCode)
        {
            string owenrId = string.Empty;
            List<string> brCodeSkuList = new List<string>();
            List<string> listSku = new List<string>();
            // The barcode is looked up across every owner because the order's owner is not known
            // yet; listSku keeps all matched SKU IDs so the error messages below can name them.
            List<sku_barcode_list> barCodeSkuList = _repo.GetByQuery<sku_barcode_list>(s => s.BARCODE == SkuBarCode);
            listSku = barCodeSkuList.Select(s => s.SKU_ID).ToList();
            // An unknown barcode fails here, before any order data is read.
            if (!barCodeSkuList.Any())
            {
                throw new BusinessException("扫描条码有误，未匹配到对应货品");
            }
            if (currentOrderType)
            {
                // OrderId may hold several receipt IDs, and the detail lines of all of them are
                // loaded in one query.
                var receiptDetailList = _repo.GetByQuery<receipt_detail>(r => OrderId.Contains(r.RECEIPT_ID));
                if (!receiptDetailList.Any())
                {
                    throw new BusinessException(string.Format("入库单{0}没有明细数据", string.Join(",", OrderId)));
                }
                // The owner comes from the first detail line only. For example, if the barcode
                // maps to SKU A for owner O1 and SKU B for owner O2, and the first line belongs to
                // O1, then only lines with SKU A survive the filter below.
                owenrId = receiptDetailList.First().OWNER_ID;
                brCodeSkuList = barCodeSkuList.Where(o => o.OWNER_ID == owenrId).Select(s => s.SKU_ID).ToList();
                receiptDetailList = receiptDetailList.Where(s => brCodeSkuList.Contains(s.SKU_ID)).ToList();
                if (!receiptDetailList.Any())
                {
                    // The message lists every SKU the barcode matched, not just those of the
                    // chosen owner.
                    throw new BusinessException(string.Format("货品{0}在入库单{1}中不存在", string.Join(",", listSku), string.Join(",", OrderId)));
                }
                var detailDtolList = new List<ReceiptDetailEditDTO>();
                // The result is returned as object, so the caller gets a
                // List<ReceiptDetailEditDTO> when currentOrderType is true and a
                // List<ShippingOrderDetailEditDTO> otherwise.
                WmsAutoMapper.Mapper.Map(receiptDetailList, detailDtolList);
                return detailDtolList;

            }
            else
            {
                // The outbound branch repeats the inbound logic against shipping_order_detail,
                // with the same owner-from-first-line rule.
                var shippingDetail = _repo.GetByQuery<shipping_order_detail>(s => OrderId.Contains(s.SHIPPING_ORDER_ID));
                if (!shippingDetail.Any())
                {
                    throw new BusinessException(string.Format("出库单{0}没有明细数据", string.Join(",", OrderId)));
                }
                owenrId = shippingDetail.First().OWNER_ID;
                brCodeSkuList = barCodeSkuList.Where(o => o.OWNER_ID == owenrId).Select(s => s.SKU_ID).ToList();
                shippingDetail = shippingDetail.Where(s => brCodeSkuList.Contains(s.SKU_ID)).ToList();
                if (!shippingDetail.Any())
                {
                    throw new BusinessException(string.Format("货品{0}在出库单{1}中不存在", string.Join(",", listSku), string.Join(",", OrderId)));
                }
                var detailDtolList = new List<ShippingOrderDetailEditDTO>();
                WmsAutoMapper.Mapper.Map(shippingDetail, detailDtolList);
                return detailDtolList;
            }
        }
        #region wms对接服务（wms使用）

        #region 仓库配置相关方法
        #endregion

        #region 订单入库服务(连续入库)
        #region 入库订单通知以及下载相关服务
        #endregion



        #region 订单生成出库任务操作(目前只提供给对接预入库系统的产品使用）
        /// <summary>
        /// 生成出库信息
        /// </summary>
        /// <param name="shippingOrderId">出库订单号</param>
        /// <param name="shippingRelatedData">出库订单缓存数据</param>
        /// <param name="pickInfos">拣货信息</param>
        /// <param name="isShipped">是否同时发运</param>
        private void ManualAllocatedAndPicked(string shippingOrderId, Common.Cache.CacheShippingOrderRelatedData shippingRelatedData, List<ShippingPickDetailQueryDTO> pickInfos, bool isShipped = false)
        {
            // The order must be registered in the cache before GetDetails and GetOrder read from
            // it. With no detail lines there is nothing to allocate, so the method returns before
            // any processor is resolved.
            shippingRelatedData.Register(shippingOrderId, null);
            var detailList = shippingRelatedData.GetDetails();
            if (detailList.Count == 0)
            {
                return;
            }

            var orderLineIds = detailList.Select(n => n.LINE_ID).ToList();
            var orderSkuIds = detailList.Select(n => n.SKU_ID).Distinct().ToArray();

            var order = shippingRelatedData.GetOrder();
            if (order != null)
            {
                #region 预加载分配数据
                var ownerInfo = _unity.Resolve<CacheOwnerInfo>();
                var allocationRule = _unity.Resolve<CacheRuleInfo>();

                // Owner-keyed caches use SKU_OWNER_ID and fall back to OWNER_ID when it is null.
                // Both caches are filled only for the distinct SKUs on this order.
                ownerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, orderSkuIds);
                ownerInfo.CacheAllocateRuleInfo(allocationRule, order.SKU_OWNER_ID ?? order.OWNER_ID, orderSkuIds);
                // The highest existing SEQ_NO per shipping order is computed in the query, and a
                // null maximum becomes 0. For example, pick rows with SEQ_NO 1, 2 and 5 give
                // seqNos[orderId] = 5, while an order with no pick rows leaves the dictionary
                // empty.
                var group = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).GroupBy(n => n.SHIPPING_ORDER_ID);
                var seqNos = group.Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = n.Max(m => m.SEQ_NO) }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());

                // Only the lot rows for this order's detail lines and the sequence dictionary are
                // supplied to InitData; every other positional slot is passed as null.
                shippingRelatedData.InitData(null, null, null, null, null, null, null, null, null,
                    _repo.GetByQuery<shipping_detail_lot>(n=>n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID), true), null, seqNos, null, null);
                #endregion
            }

            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            // SkipStep is Shipping when shipping is requested and Pick otherwise, and the same
            // value is given to every processor.
            var orderOptionStep = isShipped ? OrderOptionStep.Shipping : OrderOptionStep.Pick;
            allocationProcessor.DisabledAutoCommit();
            pickProcessor.DisabledAutoCommit();

            // Allocation, pick and shipping are all handed the same shippingRelatedData instance,
            // and status checking is turned off for each of them.
            allocationProcessor.SetRelatedData(shippingRelatedData);
            allocationProcessor.SkipStep = orderOptionStep;
            allocationProcessor.IsUsedNewUpdateOrder = true;
            ((OutboundFlowAbstratorProcessor)allocationProcessor).SetOptions(new ShippingOrderOptions { IsCheckOrderStatus = false });

            pickProcessor.SetRelatedData(shippingRelatedData);
            pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, IsCheckOrderStatus = false });
            pickProcessor.SkipStep = orderOptionStep;
            pickProcessor.SetIsProcessIgnoreStatus(true);
            pickProcessor.IsUsedNewUpdateOrder = true;


            // The order of these calls matters. Allocation consumes the caller's pickInfos and
            // produces PickDetails. Those feed the pick processor, whose own PickDetails in turn
            // feed shipping.
            allocationProcessor.SetProcessData(pickInfos);
            allocationProcessor.Exceute(shippingOrderId);

            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(shippingOrderId);
            if (isShipped)
            {
                // The shipping processor is set up the same way as the pick processor, and it runs
                // only after picking has finished.
                var shippingProcessor = _unity.Resolve<ShippingProcessor>();
                shippingProcessor.DisabledAutoCommit();
                shippingProcessor.SetRelatedData(shippingRelatedData);
                shippingProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                shippingProcessor.SkipStep = orderOptionStep;
                shippingProcessor.SetIsProcessIgnoreStatus(true);
                shippingProcessor.IsUsedNewUpdateOrder = true;
                shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                shippingProcessor.Exceute(shippingOrderId);
            }
        }
        #endregion

        #region 新增出库订单服务(封装)


        /// <summary>
        /// Loads the stored header, sets SKU_COUNT to the number of distinct SKUs in the DTO's
        /// detail list, and zeroes every total before AutoFillModelData runs. For example, detail
        /// SKUs A, A, B give SKU_COUNT 2.
        /// </summary>
        private void InitTotalData(ShippingOrderEditDTO orderDto)
        {
            var model = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == orderDto.SHIPPING_ORDER_ID, false);
            model.SKU_COUNT = orderDto.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().Count();
            model.TOTAL_ALLOCATED_QTY = 0;
            model.TOTAL_AMOUNT = 0;
            model.TOTAL_CASE_QTY = 0;
            model.TOTAL_GROSS_WGT = 0;
            model.TOTAL_INVOICE_AMOUNT = 0;
            model.TOTAL_NET_WGT = 0;
            model.TOTAL_ORDER_QTY = 0;
            model.TOTAL_ORIGINAL_QTY = 0;
            model.TOTAL_PICKED_QTY = 0;
            model.TOTAL_PREALLOCATED_QTY = 0;
            model.TOTAL_REVIEWED_QTY = 0;
            model.TOTAL_SHIPPED_QTY = 0;
            model.TOTAL_STOCKUP_QTY = 0;
            model.TOTAL_REP_QTY = 0;
            model.TOTAL_REP_CONFIRM_QTY = 0;
            model.TOTAL_VOLUME = 0;
            AutoFillModelData(model);
        }

        /// <summary>
        /// Zeroes the same totals on the DTO instead of on the stored header; SKU_COUNT is left
        /// untouched here.
        /// </summary>
        private void InitDtoTotalData(ShippingOrderEditDTO orderDto)
        {
            orderDto.TOTAL_ALLOCATED_QTY = 0;
            orderDto.TOTAL_AMOUNT = 0;
            orderDto.TOTAL_CASE_QTY = 0;
            orderDto.TOTAL_GROSS_WGT = 0;
            orderDto.TOTAL_INVOICE_AMOUNT = 0;
            orderDto.TOTAL_NET_WGT = 0;
            orderDto.TOTAL_ORDER_QTY = 0;
            orderDto.TOTAL_ORIGINAL_QTY = 0;
            orderDto.TOTAL_PICKED_QTY = 0;
            orderDto.TOTAL_PREALLOCATED_QTY = 0;
            orderDto.TOTAL_REVIEWED_QTY = 0;
            orderDto.TOTAL_SHIPPED_QTY = 0;
            orderDto.TOTAL_STOCKUP_QTY = 0;
            orderDto.TOTAL_REP_QTY = 0;
            orderDto.TOTAL_REP_CONFIRM_QTY = 0;
            orderDto.TOTAL_VOLUME = 0;
            AutoFillModelData(orderDto);
        }
        /// <summary>
        /// 删除明细表
        /// </summary>
        /// <param name="keyValues">订单号及其明细行号</param>
        private void DeleteShippingOrderDetail(Dictionary<string, List<decimal>> keyValues)
        {
            // A null or empty dictionary does nothing. Each entry pairs a shipping order ID with
            // the line numbers to remove from that order.
            if (keyValues != null && keyValues.Count > 0)
            {
                foreach (var kv in keyValues)
                {
                    // Constraint IDs are taken only from the lines of this order that are being
                    // deleted, and those constraints are removed.
                    var lotAttrContrainList = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == kv.Key && kv.Value.Contains(p.LINE_ID)).Select(p => p.LOTATTR_CONSTRAINT_ID).ToArray();
                    // The constraint IDs must be read before the detail rows are deleted at the
                    // end of the loop, because afterwards the query would find no lines to read
                    // them from.
                    _repo.BatchDelete<constraints_detail>(p => lotAttrContrainList.Contains(p.CONSTRAINT_ID));
                    // Lot and udf rows for the same order and lines are removed before the detail
                    // rows themselves.
                    _repo.BatchDelete<shipping_detail_lot>(p => p.SHIPPING_ORDER_ID == kv.Key && kv.Value.Contains(p.LINE_ID));
                    _repo.BatchDelete<shipping_detail_udf>(p => p.SHIPPING_ORDER_ID == kv.Key && kv.Value.Contains(p.LINE_ID));
                    _repo.BatchDelete<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == kv.Key && kv.Value.Contains(p.LINE_ID));
                }
            }
        }

        /// <summary>
        /// 数据完善
        /// </summary>
        /// <param name="order">订单基本信息</param>
        /// <returns>返回信息</returns>
        private ShippingOrderEditDTO FullOrderInfo(ShippingOrderEditDTO order)
        {
            // A source given by the caller is kept, and only a null or empty value is replaced.
            if (string.IsNullOrEmpty(order.ORDER_FROM_SC))
            {
                order.ORDER_FROM_SC = "FromEdi";
            }
            // The status is always reset to New whatever the caller sent. The same instance is
            // changed in place and then returned.
            order.ORDER_STATUS_SC = OrderStatus.New.ToString();
            return order;
        }
        #endregion

        #region 盘点任务下载
        #endregion

        #region 出库订单通知
        #endregion
        #endregion


        #endregion


    }
}
