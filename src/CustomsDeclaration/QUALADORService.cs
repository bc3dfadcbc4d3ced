/*
 * Serves warehouse screens for receipt pre-inspection lists, load-order review, and the checks and
 * line building used by stock-up picking and asset counts. Receipt searches read through the
 * shared repository and filter in memory. They then pass their receipt lines to one private
 * builder, which joins each line with its QC record and a readable status name. Load-order review
 * writes each selected line's load quantity into a user field and commits before it totals per
 * SKU. Picking helpers validate the request, require every order in the cached shipping view, and
 * expand order lines into stock-up lines.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.QUALADOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.QUALADOR;
using Panda.DynamicWebApi.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Net.Http;
using Nest;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class QUALADORService : AppServiceBase
    {
        /// <summary>
        /// Repository behind every query and lookup by id in this class.
        /// </summary>
        private CrudRepositoryBase _repo;
        private IWmsWorkContext _unity;

        /// <summary>获取单头，基于行/LPN/包装条码盘点(可根据参数决定效验LPN或者Barcode)
        /// </summary>
        public InvCountDetailQueryDTO GetInvCountLoc(string invCountId, string invCountType, string Loc)
        {
            // The factory builds a count process from the context, count id and count type, and
            // the location lookup is done by that object.
            return InvCountProcessFactory.Build(Unity, invCountId, invCountType).GetInvCountLoc(Loc);
        }


        /// <summary>资产盘点不允许盘盈
        /// </summary>
        /// <param name="processDatas"></param>
        private void CheckProcessDatas(Dictionary<inv_count_detail, decimal> processDatas)
        {
            foreach (var dic in processDatas)
            {
                var invQty = dic.Key.INV_QTY;//库存数量
                var countQty = dic.Value;//盘点数量

                // Any line whose counted quantity exceeds stock stops the whole check. For
                // example, stock 5 with a count of 6 throws, while a count of 5 or 4 passes.
                if (invQty < countQty)
                {
                    throw new BusinessException(C.R("资产盘点不允许盘盈，若实际资产未转固，请至ERP处理"));
                }
            }
        }

        /// <summary>获取预检列表（入库管理）
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="detailSearch"></param>
        /// <returns></returns>
        public object SearchPreQcList(QueryModel orderFilter, SearchParameters detailSearch = null)
        {
            var outResult = new List<object>();
            var receipts = _repo.GetQueryableByQuery<receipt>().Where(orderFilter).ToList();
            if (!receipts.Any()) return outResult;
            var receiptIds = receipts.Select(x => x.RECEIPT_ID).ToList();
            // Keeps only receipts whose process record has the pre-QC flag "Y". Receipts with no
            // process row drop out here.
            receiptIds = _repo.GetQueryableByQuery<receipt_process>(p => receiptIds.Contains(p.RECEIPT_ID) && p.IS_RECEIPT_PREQC == "Y").Select(x => x.RECEIPT_ID).ToList();
            if (!receiptIds.Any()) return outResult;

            //获取预检明细
            if (detailSearch == null)
                detailSearch = new SearchParameters();
            // The caller's search object is changed in place by this added condition, so reusing
            // one object across calls stacks up receipt-id conditions.
            detailSearch.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptIds });
            var details = _repo.GetQueryableByQuery<v_receipt_detail>(detailSearch).ToList();
            if (!details.Any()) return outResult;
            // Completed lines are removed before paging, and paging is done in memory. For
            // example, PageSize 20 and CurrentPage 3 skip 40 lines and take the next 20. The
            // dynamic cast reads Status from the anonymous rows.
            return GeneratePreQcList(receipts, details).Where(x => ((dynamic)x).Status != QcStatus.Complete).Skip(detailSearch.PageInfo.PageSize * (detailSearch.PageInfo.CurrentPage - 1)).Take(detailSearch.PageInfo.PageSize).ToList();
        }


        /// <summary>获取预检明细
        /// </summary>
        /// <param name="preQcRequestDTOs">参数List -> new List<PreQcRequestDTO> { new PreQcRequestDTO { ReceiptId = xx, LineId = new List<string> { x1, x2 } } }</param>
        /// <returns></returns>
        public object SearchPreQcDetails(List<PreQcRequestDTO> preQcRequestDTOs)
        {
            var outResult = new List<object>();
            var receiptIds = preQcRequestDTOs.Select(x => x.ReceiptId).ToList();
            var receipts = _repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID)).ToList();
            if (!receipts.Any()) return outResult;
            // All lines of the requested receipts are loaded once, then matched per request in
            // memory.
            var queryDetails = _repo.GetByQuery<v_receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID)).ToList();
            var checkDetails = new List<v_receipt_detail>();
            foreach (var item in preQcRequestDTOs)
            {
                // A receipt that appears twice in the request adds its matching lines twice.
                checkDetails.AddRange(queryDetails.Where(x => x.RECEIPT_ID == item.ReceiptId && item.LineId.Contains(x.LINE_ID)));
            }
            if (!checkDetails.Any()) return outResult;
            return GeneratePreQcList(receipts, checkDetails);
        }


        /// <summary>生成预检明细
        /// </summary>
        /// <param name="receipts"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private IEnumerable<object> GeneratePreQcList(List<receipt> receipts, List<v_receipt_detail> details)
        {
            var receiptIds = details.Select(x => x.RECEIPT_ID).Distinct().ToList();
            // QC records are fetched once for every receipt in the details, then matched per line
            // by receipt id and receipt line id.
            var qcDetails = _repo.GetByQuery<qc_detail>(x => receiptIds.Contains(x.RECEIPT_ID)).ToList();
            var qcStatus = CommonMethod.GetSysCodeDictonary("QcStatus", Unity);

            var outResult = new List<object>();
            foreach (var item in details)
            {
                var receipt = receipts.Find(x => x.RECEIPT_ID == item.RECEIPT_ID);
                var qcDetail = qcDetails.Find(x =>
                    x.RECEIPT_ID == item.RECEIPT_ID &&
                    x.RECEIPT_LINE_ID == item.LINE_ID);
                // A line with no QC record shows as New with a QC quantity of 0.
                var status = qcDetail?.QC_STATUS_SC ?? QcStatus.New;

                outResult.Add(new
                {
                    ReceiptId = item.RECEIPT_ID,
                    LineId = item.LINE_ID,
                    ExternalReceiptId = receipt.EXTERNAL_RECEIPT_ID,
                    ReceiptType = receipt.RECEIPT_TYPE_SC,
                    SkuId = item.SKU_ID,
                    SkuName = item.SKU_NAME,
                    LotNum = item.LOT_ATTR05,
                    ExpectedQty = item.EXPECTED_QTY,
                    QcdQty = qcDetail?.QCD_QTY ?? 0,
                    //是否预检完成
                    Status = status,
                    StatusName = qcStatus[((int)status).ToString()]
                });
            }

            return outResult;
        }


        /// <summary>装车单列表 复核 --- 获取装箱单明细
        /// </summary>
        /// <param name="loadOrderId">装车单ID</param>
        /// <param name="containerId">箱ID 多箱ID拼接以逗号(,)隔开</param>
        /// <returns></returns>
        public object LoadOrderDetailReivew(string loadOrderId, string containerId)
        {
            // Ids are split on commas only, so "A, B" yields " B", which matches no container.
            var containerIds = containerId.Split(',');
            var allDetails = _repo.GetByQuery<load_order_detail>(c => c.LOAD_ID == loadOrderId);
            var preLoadDetail = allDetails.Where(c => containerIds.Contains(c.SHIPPING_CONTAINER_ID));
            // Copies each selected line's load quantity into LOD_UDF1 and commits. The
            // SCONTAINER_QTY total below sums LOD_UDF1, so it matches the selected load
            // quantities.
            preLoadDetail.ForEach(x => x.LOD_UDF1 = x.LOAD_QTY.ToString());
            Commit(true);
            // Per SKU, the container count covers only the selected lines, while
            // SCONTAINER_QTY_All sums that SKU over the whole load order. For example, an SKU on
            // containers A(3), B(2) and C(4), reviewed for A and B, gives a count of 2, an All
            // total of 9 and a reviewed quantity of 5.
            return preLoadDetail.GroupBy(x => x.SKU_ID).ToList().Select(x => new
            {
                SKU_ID = x.Key,
                SKU_NAME = x.FirstOrDefault()?.SKU_NAME,
                SCONTAINER_COUNT = x.GroupBy(m => m.SHIPPING_CONTAINER_ID).Count(),
                SCONTAINER_QTY_All = allDetails.Where(c => c.SKU_ID == x.Key).Sum(m => m.LOAD_QTY),
                SCONTAINER_QTY = x.Where(c => !string.IsNullOrEmpty(c.LOD_UDF1)).Sum(m => m.LOD_UDF1.ToDecimal())
            });
        }

        /// <summary>装箱单列表 复核 ---审核（通过或者不通过）--- 判断装箱单明细是否全部复核 更新装车单状态 是否更新装箱单状态
        /// </summary>
        /// <param name="isPass"></param>
        /// <param name="loadOrder"></param>
        public void GuardReview(bool isPass, LoadOrderQueryDTO loadOrder)
        {
            // A passed review goes down the shipped path, and a rejected one rolls the load back
            // to part-loaded.
            if (isPass)
            {
                ShippingContainerShipped(loadOrder);
            }
            else
            {
                ShippingContainerRejectShipped(loadOrder);
            }
        }

        /// <summary>
        /// 复核拒绝
        /// </summary>
        /// <param name="loadOrder"></param>
        /// <returns></returns>
        private void ShippingContainerRejectShipped(LoadOrderQueryDTO loadOrder)
        {
            // Driver details and LOAD_UDF7 are taken from the request, and the header status goes
            // back to PartLoad.
            var loadStatus = _repo.GetByID<load_order>(loadOrder.LOAD_ID);
            loadStatus.LOAD_UDF7 = loadOrder.LOAD_UDF7;
            loadStatus.DRIVER_NAME = loadOrder.DRIVER_NAME;
            loadStatus.DRIVER_TEL = loadOrder.DRIVER_TEL;
            loadStatus.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();

            // Only the first Load-status event of the order has its end time cleared. If there is
            // none, only the header changes.
            var loadRecEvent = _repo.GetByQuery<load_status>(x => x.ORDER_ID == loadOrder.LOAD_ID
                                                               && x.STATUS == LoadOrderStatus.Load).FirstOrDefault();
            if (loadRecEvent != null)
            {
                loadRecEvent.EXECUTE_E_DATE = null;
                loadRecEvent.AutoFillModelData(Unity, true);
            }
            // Both entities go through AutoFillModelData before the single Commit below.
            loadStatus.AutoFillModelData(Unity, true);
            Commit(true);
        }






        /// <summary>检查拣货数据
        /// </summary>
        /// <param name="pickDatas"></param>
        private void CheckStockupPickParam(List<StockupParamDTO> pickDatas)
        {
            // Rules are checked in order, and the first failure throws. An empty list passes them
            // all.
            if (pickDatas == null)
                throw new BusinessException(C.R("请求参数") + C.R("IS_NOT_NULL"));

            if (pickDatas.Any(a => String.IsNullOrWhiteSpace(a.SHIPPING_ORDER_ID)))
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + C.R("IS_NOT_NULL"));
            // LINE_ID must be positive, although the message says it must not be null.
            if (pickDatas.Any(a => a.LINE_ID <= decimal.Zero))
                throw new BusinessException(C.R("LINE_ID") + C.R("IS_NOT_NULL"));
            if (pickDatas.Any(a => a.PICKED_QTY <= decimal.Zero))
                throw new BusinessException(C.R("PICKED_QTY") + C.R("必须大于0"));
        }


        /// <summary>订单在途库存校验
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="orderids">订单ID</param>
        private void SetCheckOrder(CacheShippingOrderRelatedData relatedData, List<string> orderids)
        {
            var vOrders = new List<v_shipping_list>();
            // Only the order ids are supplied, and the last argument receives the matching
            // shipping view rows.
            relatedData.Fill(orderids, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, vOrders);

            // An empty result fails with the same tip used for a single missing order below.
            if (vOrders == null || !vOrders.Any())
                throw new BusinessException(C.R("Outbound_001142"));

            // Each requested id's matching row, or null when it has none, is handed to CheckExists
            // with that tip.
            orderids.ForEach(f => vOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f).CheckExists(Tips.Outbound_001142));
        }


        /// <summary>构造拣货明细
        /// </summary>
        /// <param name="relatedData"></param>
        /// <returns></returns>
        private List<shipping_stockup_detail> BuildStockupDetail(CacheShippingOrderRelatedData relatedData)
        {
            var details = new List<shipping_stockup_detail>();
            // ToDictionary throws on a duplicate LINE_ID, so the order lines must have distinct
            // ids. Each line's counter starts at 1.
            Dictionary<decimal, int> lines = relatedData.GetDetails().ToDictionary(k => k.LINE_ID, v => 1);
            foreach (var detail in relatedData.GetDetails())
            {
                var stockupDetail = new shipping_stockup_detail();
                stockupDetail.Extend(detail);
                stockupDetail.Extend(relatedData.GetDetailLot(detail.LINE_ID));

                stockupDetail.ORDER_LINE_ID = detail.LINE_ID;
                stockupDetail.LINE_ID = detail.LINE_ID * 10000 + lines[detail.LINE_ID];
                lines[detail.LINE_ID]++;
                stockupDetail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                // The whole ordered quantity is planned with nothing picked yet.
                stockupDetail.STOCKUP_QTY = detail.ORDER_QTY;
                stockupDetail.PICKED_QTY = decimal.Zero;
                details.Add(stockupDetail);
            }

            return details;
        }
    }
}
