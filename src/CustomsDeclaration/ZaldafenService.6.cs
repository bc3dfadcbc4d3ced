/*
 * Builds the paged receipt query and the guard checks and allocation step used when confirming
 * picks for shipping orders. GetReceiptQueryDTOList filters the v_receipt_list view, optionally
 * narrows it to receipts holding given SKUs, pages it, maps it to DTOs and fills each row's
 * arrival flag from receipt_process. SetCurrentLoadId and SetForceNewload store state on the
 * instance and return it, so they can be chained before another call. The Check methods throw
 * BusinessException when input breaks a rule. BuildStockupDetails spreads a pick quantity across
 * stock-up lines and passes the unallocated rest back through its ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Common;
using SCM.Contract.Common.Extension;
using SCM.Contract.Common.Helper;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Receive;
using SCM.WMS7.DTO.Api.Shipment;
using SCM.WMS7.DTO.ConnectDTO;
using SCM.WMS7.DTO.ConnectDTO.Receive;
using SCM.WMS7.DTO.ConnectDTO.Shipment;
using SCM.WMS7.DTO.Dynamic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Getstar;
using SCM.WMS7.DTO.GuangZhouTransferIn;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Outwork;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.ConditionModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ClassExt;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.TaskLock;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.Cloud;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : SCM.WMS7.Service.IService.IZaldafenService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region 共同参数

        /// <summary>
        /// 查询返回订单
        /// </summary>
        public List<ReceiptQueryDTO> GetReceiptQueryDTOList(string receiptId, string externalReceiptId, string receiptType, List<string> skuIds, int minReceiptStatus, PageInfo pageInfo)
        {
            // Receipts already received, closed or cancelled are left out even when their status
            // is at least minReceiptStatus.
            int[] notStatus = new int[] { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
            var receiptQuery = _repo.GetQueryableByQuery<v_receipt_list>(x => x.RECEIPT_STATUS_SC >= minReceiptStatus && !notStatus.Contains(x.RECEIPT_STATUS_SC));

            if (!string.IsNullOrWhiteSpace(receiptId)) receiptQuery = receiptQuery.Where(x => x.RECEIPT_ID == receiptId);
            if (!string.IsNullOrWhiteSpace(externalReceiptId)) receiptQuery = receiptQuery.Where(x => x.EXTERNAL_RECEIPT_ID == externalReceiptId);
            if (!string.IsNullOrWhiteSpace(receiptType)) receiptQuery = receiptQuery.Where(x => x.RECEIPT_TYPE_SC == receiptType);
            // The instance-level conditions filter, when set, narrows the query further.
            if (conditions != null) receiptQuery = receiptQuery.Where(conditions);

            #region 仅查询特定商品的订单
            if (skuIds != null && skuIds.Count > 0)
            {
                // The receipt ids that match the header filters are loaded first, so the detail
                // lookup only scans those receipts.
                var ids = receiptQuery.Select(p => p.RECEIPT_ID).Distinct().ToList(); //有客户订单+商品条件时先去附合条件的订单ids
                var filterIds = _repo.GetQueryableByQuery<receipt_detail>(p => ids.Contains(p.RECEIPT_ID)
                        && skuIds.Contains(p.SKU_ID))
                    .Select(p => p.RECEIPT_ID).Distinct().ToList(); //反查指定商品的订单ids
                // A receipt stays only if it matches the header filters and has at least one
                // detail line for a listed SKU.
                receiptQuery = receiptQuery.Where(x => filterIds.Contains(x.RECEIPT_ID)); //查询指定商品的订单ids中且符合客户订单条件之订单
            }
            #endregion

            #region 排序 && 分页
            // With no paging info the first page is returned.
            if (pageInfo == null) pageInfo = new PageInfo() { CurrentPage = 1 };
            receiptQuery = receiptQuery.OrderBy(_sortField); //sort
            var pageResult = receiptQuery.Pagation(pageInfo); //page
            // Only ids on the current page are collected, so the receipt_process lookup below is
            // limited to that page.
            var receiptIds = pageResult.Select(s => s.RECEIPT_ID).Distinct().ToList();
            #endregion

            var returnResult = new List<ReceiptQueryDTO>();
            returnResult = pageResult.Map<List<v_receipt_list>, List<ReceiptQueryDTO>>();

            // First below throws if a receipt on the page has no receipt_process row, so each
            // listed receipt needs one.
            var receiptProcess = _repo.GetByQuery<receipt_process>(q => receiptIds.Contains(q.RECEIPT_ID));
            returnResult.ForEach(f =>
            {
                f.IS_RECEIPT_ARRIVAL = receiptProcess.First(f1 => f1.RECEIPT_ID == f.RECEIPT_ID).IS_RECEIPT_ARRIVAL;
                var m = pageResult.First(f1 => f1.RECEIPT_ID == f.RECEIPT_ID);
                // The status and type codes are copied as strings from the page rows, which hold
                // the raw values.
                f.RECEIPT_STATUS_CODE = m.RECEIPT_STATUS_SC.ToString();
                f.RECEIPT_TYPE_CODE = m.RECEIPT_TYPE_SC.ToString();
            });
            
            return returnResult;
        }

        /// <summary>
        /// 设置当前加载索引设置
        ///  与SetForceNewLoad同时使用时,此设置优先级高于SetForceNewLoad
        /// </summary>
        public ZaldafenService SetCurrentLoadId(string loadId)
        {
            // Returns the same instance so the call can be chained.
            this.loadId = loadId;
            return this;
        }
        /// <summary>
        /// 设置强制生成新装车索引
        /// 与SetCurrentLoadId同时使用时,此设置优先级小于SetCurrentLoadId
        /// true :生成新装车索引，并加载当前装车索引
        /// false:不生成新装车索引，不加载当前装车索引
        /// </summary>
        public ZaldafenService SetForceNewload(bool forceNewload)
        {
            this.options.ForceNewload = forceNewload;
            return this;
        }
        #endregion 共同参数

        #region 方法
        private void CheckShippingOrderIds(List<string> shippingOrderIds)
        {
            // An empty id list is rejected before any lookup.
            if (shippingOrderIds.Count() == 0)
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000295"))));
        }

        private void CheckMoreOrder(List<string> shippingOrderIds, bool isPacking)
        {
            // Several orders are allowed unless isPacking is true; with packing, only a single
            // order may be confirmed.
            if (shippingOrderIds.Count() > 1)
            {
                if (isPacking)
                    throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000299"))));
            }
        }

        private void CheckSerialControl(bool isSeriesNumberControl, List<string> seriserNumbers)
        {
            // The serial list is only required when serial control is on; then a null or empty
            // list fails.
            if (isSeriesNumberControl)
            {
                if (seriserNumbers == null || !seriserNumbers.Any())
                    throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000300"))));
            }
        }

        private void CheckStockPickDetails(List<StockPickDetail> stockPickDetails)
        {
            // Fails when no stock is available to pick from.
            if (stockPickDetails.Count() == 0)
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000301"))));
        }

        private void CheckOrder(List<shipping_order> shippingOrders, List<string> shippingOrderIds)
        {
            // A count mismatch means some requested ids were not found; the message names the ids
            // missing from the loaded orders.
            if (shippingOrders.Count != shippingOrderIds.Count)
                throw new BusinessException(string.Format(C.R("订单{0}不存在"), string.Join(",", shippingOrderIds.Except(shippingOrders.Select(n => n.SHIPPING_ORDER_ID)))));

            // Checks run in order: existence, then pending cancellation (IS_CANCEL "Y"), then a
            // single owner for all orders.
            var isCancel = shippingOrders.Where(o => o.IS_CANCEL == "Y").ToList();
            if (isCancel.Any()) throw new BusinessException(string.Format(C.R("出库单{0}含有订单取消申请,不允许确认拣货"), string.Join(",", isCancel.Select(n => n.SHIPPING_ORDER_ID))));

            if (shippingOrders.Select(n => n.SKU_OWNER_ID).Distinct().Count() > 1)
                throw new BusinessException(C.R(string.Format("多单合并拣货必须是相同货主")));
        }

        /// <summary>
        /// 检查客户档案
        /// </summary>
        private void CheckCustomer(List<shipping_trade_partner> partners, List<string> shippingOrderIds, bool IsCreatedShippingContainer)
        {
            if (IsCreatedShippingContainer)
            {
                // Only enforced when a shipping container is being created; an order fails if it
                // has no partner row or an empty CUSTOMER_ID, and the message lists those orders.
                if (partners.Count != shippingOrderIds.Count || partners.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
                {
                    var ids = partners.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToList();
                    throw new BusinessException(string.Format(C.R("订单{0}客户信息未维护"), string.Join(",", shippingOrderIds.Except(ids))));
                }
            }
        }

        /// <summary>
        /// 检查拣货数量
        /// </summary>
        /// <param name="pickQty">拣货数量</param>
        /// <param name="stockPickDetails">库存拣货清单</param>
        private void CheckPickQty(decimal pickQty, List<StockPickDetail> stockPickDetails)
        {
            // The quantity must be positive and no more than the total STOCK_PICK_QTY; with
            // details of 3 and 4, at most 7 can be picked.
            if (pickQty <= 0)
                throw new BusinessException("拣货数量必须大于0");

            if (pickQty > stockPickDetails.Sum(n => n.STOCK_PICK_QTY))
                throw new BusinessException("拣货数量输入有误");
        }

        /// <summary>
        /// 拣货计划As拣货详情
        /// </summary>
        /// <param name="stockupDetailList">拣货计划</param>
        /// <param name="produceDate">生产日期</param>
        /// <param name="lot">批次属性</param>
        /// <param name="pickQty">拣货数量</param>
        private List<ShippingWaveStockupDTO> BuildStockupDetails(List<shipping_stockup_detail> stockupDetailList, DateTime? produceDate, LotAttributeEditDTO lot, ref decimal pickQty)
        {
            var stockupDetails = new List<ShippingWaveStockupDTO>();
            // Properties named in _trackingNoVerification are left out of the copy from each
            // stock-up line.
            string[] columns = typeof(shipping_stockup_detail).GetProperties().Where(n => !_trackingNoVerification.Contains(n.Name)).Select(n => n.Name).ToArray();
            foreach (var item in stockupDetailList)
            {
                var one = new ShippingWaveStockupDTO();
                // Most fields come across by name first, and the lines after set the ones that
                // need conversion, such as LINE_ID and ORDER_LINE_ID to decimal.
                one.Extend(item, "", false, null, columns);
                one.LINE_ID = Convert.ToDecimal(item.LINE_ID);
                one.OWNER_ID = item.OWNER_ID;
                one.LOC = item.LOC;
                one.ORDER_LINE_ID = Convert.ToDecimal(item.ORDER_LINE_ID);
                decimal?[] descCols = new decimal?[]
                {
                    (item.STOCKUP_QTY - item.PICKED_QTY)
                };
                // The value is computed from the line's stock-up and picked quantities; when it is
                // zero the line is skipped and gets no DTO.
                var decReduce = descCols.GetDecReduce();
                if (decReduce != 0)
                {
                    // A line never takes more than is still left to pick; if the value is 6 and
                    // pickQty is 5, PICKED_QTY becomes 5.
                    decReduce = decReduce > pickQty ? pickQty : decReduce;
                    one.PICKED_QTY = decReduce;
                    one.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    one.PRODUCE_DATE = produceDate;//实际生产日期，生产日期 = 系统生成日期(拣货计划生成时维护写入) + 系统期限(SKU)
                    one.SKU_ID = item.SKU_ID;
                    one.LPN_ID = item.LPN_ID;
                    // Lot attributes are applied after the line fields, so any field they share
                    // takes the lot's value.
                    if (lot != null) one.Extend(lot);
                    stockupDetails.Add(one);
                    // pickQty is recomputed from itself and the amount just taken; because it is
                    // passed by ref, the caller sees what remains.
                    pickQty = new decimal?[] { pickQty, decReduce }.GetDecReduce(); //减法确保能扣到0
                    // The loop stops once the quantity reaches zero, leaving later lines out of
                    // the result.
                    if (pickQty == 0) break;
                }
            }
            return stockupDetails;
        }
        #endregion 方法
    }
}
