/*
 * Feeds pre-QC results back by splitting the receipt lines linked to each QC line into qualified
 * and unqualified parts. BeforeProcess first writes CIQ1 = "YS" on the order's loaded receipt
 * details, but only when none of them has CIQ1 set yet. Process then walks each result line,
 * points _qcDetail at its QC detail and runs the shared QC detail step. It then splits receipt
 * lines for the qualified quantity and then for the unqualified quantity, taking new line ids from
 * one counter that every result line in the run shares.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class PreQcResultFeedbackProcessor : BaseResultFeedbackProcessor
    {
        protected override string QcType => QcFlow.PreQc;

        /// <summary>
        /// Next line id to give a split receipt line. Process seeds it once, and the split call
        /// advances it by ref, so ids stay distinct across all result lines of one run.
        /// </summary>
        private decimal maxReceiptLineId;

        public PreQcResultFeedbackProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        protected override void ValidateData()
        {
            base.ValidateData();
        }

        protected override void BeforeProcess()
        {
            var details = _receiptRelatedData.GetDetails();
            // Runs only when there are details and none has CIQ1 filled; if even one detail
            // already has a value, no row is updated.
            if (!details.IsEmpty() && details.All(x=>x.CIQ1.IsNullOrEmpty()))
            {
                var receiptLineIds = details.Select(x => x.LINE_ID);
                var query = new QueryModel() 
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = nameof(receipt_detail.RECEIPT_ID),
                            Method = QueryMethod.Equal,
                            Value = _receiptRelatedData.OrderId
                        },
                        new ConditionItem()
                        {
                            Field = nameof(receipt_detail.LINE_ID),
                            Method = QueryMethod.In,
                            Value = receiptLineIds.ToArray()
                        },
                    }
                };
                // One batch update matches on this order's RECEIPT_ID plus the loaded LINE_IDs,
                // rather than saving each entity.
                UnitOfWorkWrap.BatchUpdate<receipt_detail>(query, x => new receipt_detail() { CIQ1 = "YS" });
            }

        }

        protected override void Process()
        {
            // Example: if the highest existing line is 7, split lines start at 8. Max over an
            // empty set throws, so at least one receipt detail row is required.
            maxReceiptLineId = VReceiptDetails.Max(x => x.LINE_ID) + 1;
            foreach (var detail in Details)
            {
                // _qcDetail is a shared field that RdProcessWithSkuProperty and CheckReceiptDetail
                // read, so it must be set before either runs.
                _qcDetail = QcDetails.FirstOrDefault(x => x.LINE_ID == detail.LineId);

                QcDetailprocess(detail);
                // Qualified goes first, so it takes the candidate receipt lines before unqualified
                // does.
                RdProcessWithSkuProperty(detail, SkuPropertyType.Qualified.ToString());
                RdProcessWithSkuProperty(detail, SkuPropertyType.Unqualified.ToString());
            }
        }

        private void RdProcessWithSkuProperty(QcDetailResultDTO detail, string skuProperty)
        {
            // Qty is used for Qualified, and UnQty for any other property.
            var qty = skuProperty == SkuPropertyType.Qualified.ToString() ? detail.Qty : detail.UnQty;
            if (qty <= 0)
            {
                return;
            }

            // Candidates are rows of the linked receipt line that are not yet Qualified and still
            // expect quantity, ranked Common (1) before Unqualified (2).
            var receiptDetails = VReceiptDetails.Where(x => x.LINE_ID == _qcDetail.RECEIPT_LINE_ID && x.SKU_PROPERTY != SkuPropertyType.Qualified.ToString() && x.EXPECTED_QTY > 0)
                .Sort(nameof(v_receipt_detail_list.SKU_PROPERTY), new Dictionary<string, int>() { { $"{SkuPropertyType.Common}", 1 }, { $"{SkuPropertyType.Unqualified}", 2 } }).ToList();

            // The whole quantity is checked before any split, so a shortfall throws before
            // anything changes.
            CheckReceiptDetail(detail, receiptDetails, qty);

            foreach (var rd in receiptDetails)
            {
                if (qty <= 0)
                {
                    return;
                }
                // qty and maxReceiptLineId are passed by ref so the split call can change them;
                // the loop stops once qty is no longer positive.
                var lineId = SplitReceiptDetailWithSkuProtery(rd, skuProperty, ref qty, ref maxReceiptLineId);
                RecordReceiptLineId(skuProperty, lineId);
            }
        }

        private void CheckReceiptDetail(QcDetailResultDTO detail, List<v_receipt_detail_list> receiptDetails, decimal qty)
        {
            if (receiptDetails.IsEmpty())
            {
                throw new BusinessException($"质检单{_qcDetail.QC_ID}行号{_qcDetail.LINE_ID}未查找到可拆分的入库明细");
            }

            // Open quantity is expected minus received, summed. Example: (10−4) + (5−0) = 11, so a
            // quantity of 12 throws.
            var orderQty = receiptDetails.Sum(x => ((decimal?)(x.EXPECTED_QTY - x.RECEIVED_QTY)));

            if (orderQty < qty)
            {
                throw new BusinessException($"质检单{_qcDetail.QC_ID}行号{_qcDetail.LINE_ID}确认量小于入库明细可拆分量");
            }
        }
    }
}
