/*
 * Builds a return shipping order from a receipt's quality-check results and decides which of those
 * return orders may be deleted. Init loads the receipt's qc row and its qc_detail_history rows
 * once, and later steps read that in-memory list. QcResultOptions picks the rules. NonOKReturn,
 * the default when no QC options were set, demands a completed QC, and OKReturn demands a not-OK
 * row not yet returned. ReturnAllAbnormal keeps only not-OK rows when building lines. A return
 * order may be deleted only while it is New and has no stockup detail.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.Extensions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.InboundToOuntBound
{
    /// <summary>
    /// Options for QC returns; ReturnType chooses which checks run and which history rows become
    /// lines.
    /// </summary>
    public class QcResultInboundToOuntBoundOptions : InboundToOuntBoundOptions
    {
        public QcReturnType ReturnType { get; set; }

    }

    public partial class QcResultInboundToOuntBoundProcessor : InboundToOuntBoundProcessorBase
    {


        /// <summary>
        /// Fallback used when Options is not a QC options object; it is created on first need and
        /// reused for the life of the processor.
        /// </summary>
        private QcResultInboundToOuntBoundOptions defaultOptions;
        private qc qc;
        private List<qc_detail_history> qc_history;

        public QcResultInboundToOuntBoundProcessor(Quantum.Framework.IWmsWorkContext unity)
               : base(unity)
        {

        }

        private qc Order
        {
            get
            {
                return this.qc;
            }
        }

        private List<qc_detail_history> QcDetailHistory
        {
            get
            {
                return this.qc_history;
            }
        }

        private QcResultInboundToOuntBoundOptions QcResultOptions
        {
            get
            {
                // When SetOptions gave a plain InboundToOuntBoundOptions, or none so the base made
                // a plain one, the cast yields null and the NonOKReturn default supplies
                // ReturnType. SetDefault still reads IsCopyUDF from the base Options.
                return this.Options as QcResultInboundToOuntBoundOptions ?? this.GetDefualtOptions();
            }
        }

        protected override void Init(string receiptId)
        {
            base.Init(receiptId);

            // A receipt with no qc row gets an empty history list, so QcDetailHistory is never
            // null after Init. On create, CheckQcExist then reports the missing qc; on delete,
            // CheckShippingOrderValid throws on the empty list.
            this.qc = repo.Get<qc>(n => n.RECEIPT_ID == ReceiptId);
            if (qc is null)
            {
                this.qc_history = new List<qc_detail_history>();
            }
            else
            {
                this.qc_history = repo.GetByQuery<qc_detail_history>(c => c.QC_ID == qc.QC_ID);
            }
        }

        protected override void CheckReceiptValid()
        {
            this.CheckQcExist();
            this.CheckQcRecevied();
            this.CheckQCCompleteStatus();
        }

        /// <summary>
        /// Classifies each return shipping order named in the history. An order whose status is not
        /// New, or is New but already has stockup details, is refused with IS_OK "N". A New order
        /// without stockup details gets "Y". For example, with SO1 (New, no stockup), SO2 (New,
        /// with stockup) and SO3 (not New), the result lists SO2 and SO3 as "N", then SO1 as "Y".
        /// </summary>
        protected override List<SyncResult> CheckShippingOrderValid()
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // An empty history, including a receipt with no qc, is a business error here rather
            // than an empty result.
            if (QcDetailHistory.Count == 0)
            {
                throw new BusinessException("未找到对应的退货出库单");
            }
            //获取所有的出库单编号去重
            var shippingOrderIds = QcDetailHistory.Where(c => !string.IsNullOrEmpty(c.RETURN_SHIPPING_ORDER_ID)).Select(c => c.RETURN_SHIPPING_ORDER_ID).Distinct().ToList();
            // .Result waits synchronously for the async load.
            var shippings = repo.GetByIDsAsync<shipping_order>(c => c.SHIPPING_ORDER_ID, shippingOrderIds).Result;
            //已有拣货明细的出库单编号去重
            var stockupShippingOrderIds = repo.GetByQuery<shipping_stockup_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID)).Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
            //筛选非新建或新建但已有拣货明细的出库单
            var s1 = shippings.Where(c => c.ORDER_STATUS_SC != CommonStatus.New || (c.ORDER_STATUS_SC == CommonStatus.New && stockupShippingOrderIds.Contains(c.SHIPPING_ORDER_ID))).ToList();
            //筛选新建且没有拣货明细的出库单
            var s2 = shippings.Where(c => c.ORDER_STATUS_SC == CommonStatus.New && !stockupShippingOrderIds.Contains(c.SHIPPING_ORDER_ID)).ToList();
            syncResults.AddRange(s1.Select(c => new SyncResult() { DATA_ID = c.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = "出库单非开放状态" }));
            syncResults.AddRange(s2.Select(c => new SyncResult() { DATA_ID = c.SHIPPING_ORDER_ID, IS_OK = "Y", ERROR_MSG = string.Empty }));
            return syncResults;
        }

        /// <summary>
        /// Runs first in CheckReceiptValid so the later checks can read Order fields without a null
        /// check.
        /// </summary>
        private void CheckQcExist()
        {
            if (Order is null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]质检不存在或已删除"), C.R("RECEIPT_ID"), ReceiptId));
            }
        }

        private void CheckQcRecevied()
        {
            // Any IS_RECEIVED value other than "Y", null included, blocks creation.
            if (Order.IS_RECEIVED != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未收货,不需要生成出库单"), C.R("RECEIPT_ID"), ReceiptId, QcFlow.Qc));
            }
        }

        private void CheckQCCompleteStatus()
        {

            // NonOKReturn needs the whole QC complete. OKReturn instead needs at least one history
            // row whose result is not OK and whose IS_RETURN is "N". ReturnAllAbnormal passes this
            // method without either test.
            if (this.QcResultOptions.ReturnType == QcReturnType.NonOKReturn)
            {
                if (Order.QC_STATUS_SC != QcStatus.Complete)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]质检单不是质检完成"), C.R("RECEIPT_ID"), ReceiptId, QcFlow.Qc));
                }
            }

            if (this.QcResultOptions.ReturnType == QcReturnType.OKReturn)
            {
                if (!this.QcDetailHistory.Any(c => c.QC_RESULT_SC != "OK" && c.IS_RETURN == "N"))
                {
                    throw new BusinessException("质检单" + Order?.QC_ID + "不存在可退货的不良品");
                }

            }

        }


        private QcResultInboundToOuntBoundOptions GetDefualtOptions()
        {
            if (this.defaultOptions == null)
            {
                this.defaultOptions = new QcResultInboundToOuntBoundOptions() { ReturnType = QcReturnType.NonOKReturn };
            }
            return this.defaultOptions;
        }
        /// <summary>
        /// One shipping order line per completed QC history row not yet returned (for ReturnAllAbnormal only the rows whose
        /// result is not OK - the rows QcBaseProcessService then links to the order), copied from the row, its QC_QTY ordered.
        /// </summary>
        protected override List<ShippingOrderDetailEditDTO> GenreateOrderDetails()
        {
            var rows = QcDetailHistory.Where(c => c.IS_RETURN == "N" && c.STATUS_SC == QcStatus.Complete);
            if (QcResultOptions.ReturnType == QcReturnType.ReturnAllAbnormal)
            {
                rows = rows.Where(c => c.QC_RESULT_SC != "OK");
            }
            // Line ids count from 1 in the order of the filtered rows, so three kept rows get
            // LINE_ID 1, 2 and 3. The lambda captures the counter and advances it as ToList
            // enumerates.
            var lineId = 0m;
            return rows.Select(c =>
            {
                var detail = CommonMethod.MapData(c, new ShippingOrderDetailEditDTO());
                detail.LINE_ID = ++lineId;
                // Set after mapping, so ORDER_QTY is QC_QTY whatever MapData copied.
                detail.ORDER_QTY = c.QC_QTY;
                return detail;
            }).ToList();
        }

        /// <summary>
        /// Only the base check runs here. An empty line list throws the QC-specific message through
        /// the CheckHasOrderDetails override below.
        /// </summary>
        protected override void CheckDetailsValid(List<ShippingOrderDetailEditDTO> details)
        {
            base.CheckDetailsValid(details);
        }

        private void CheckInventoryEnough(List<ShippingOrderDetailEditDTO> details)
        {
            var dic = details.GroupBy(n => new { n.LOT, n.LOC, n.LPN_ID, n.CASE_ID }).ToDictionary(n => n.Key, n => n.Sum(m => m.ORDER_QTY));
            SearchParameters searchParams = new SearchParameters();
            int i = 1;
            foreach (var item in dic)
            {
                var group = $"INV,{i++}";
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LOT", Value = item.Key.LOT, OrGroup = group });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Value = item.Key.LOC, OrGroup = group });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Value = item.Key.LPN_ID, OrGroup = group });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "CASE_ID", Value = item.Key.CASE_ID, OrGroup = group });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThanOrEqual, Value = item.Value.GetValueOrDefault(), OrGroup = group });
            }
            var count = this.repo.GetQueryableByQuery<vinventory>().Where(searchParams.QueryModel).Take(dic.Count()).Count();
            if (count < dic.Count)
            {
                throw new BusinessException(C.R("库存已发生变化,无法生成出库单"));
            }
        }

        /// <summary>
        /// Any exception from the base check, including the NullReferenceException of a null list,
        /// is replaced by a BusinessException. It names the receipt and says it has no QC results
        /// to build lines from.
        /// </summary>
        protected override void CheckHasOrderDetails(List<ShippingOrderDetailEditDTO> details)
        {
            try
            {
                base.CheckHasOrderDetails(details);
            }
            catch
            {
                throw new BusinessException(C.R("入库单" + ReceiptId + "没有可生成出库明细的质检结果"));
            }
        }
    }
}
