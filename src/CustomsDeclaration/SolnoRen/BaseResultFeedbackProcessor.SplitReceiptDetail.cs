using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public abstract partial class BaseResultFeedbackProcessor
    {
        /// <summary>
        /// Splits off the receipt line as much of qty as the line still expects (EXPECTED - RECEIVED) into a new
        /// line of the sku property numbered maxReceiptLineId (ReceiptDetailSplit); lowers qty and the line's
        /// expected quantity by it and moves the numbering on. Returns the new line id (the line's own id when
        /// nothing is left on it to split).
        /// </summary>
        protected decimal SplitReceiptDetailWithSkuProtery(v_receipt_detail_list receiptDetail, string skuProperty, ref decimal qty, ref decimal maxReceiptLineId)
        {
            var splitQty = Math.Min(qty, receiptDetail.EXPECTED_QTY.GetValueOrDefault() - receiptDetail.RECEIVED_QTY.GetValueOrDefault());
            if (splitQty <= 0)
            {
                return receiptDetail.LINE_ID;
            }
            var lineId = maxReceiptLineId++;
            ReceiptDetailSplit(receiptDetail, skuProperty, splitQty, lineId);
            receiptDetail.EXPECTED_QTY -= splitQty;
            qty -= splitQty;
            return lineId;
        }

        /// <summary>
        /// Records the receipt line that took the current inspection line's qualified (Normal history) or
        /// unqualified (Damaged history) quantity in the pending history row's UDF10, the source receipt line
        /// that the second inspection reads back.
        /// </summary>
        protected void RecordReceiptLineId(string skuProperty, decimal lineId)
        {
            var historySkuProperty = skuProperty == SkuPropertyType.Qualified.ToString() ? SkuPropertyType.Normal.ToString() : SkuPropertyType.Damaged.ToString();
            UnitOfWorkWrap.GetByQuery<qc_detail_history>(x => x.QC_ID == _qcDetail.QC_ID && x.QC_LINE_ID == _qcDetail.LINE_ID && x.SKU_PROPERTY == historySkuProperty && string.IsNullOrEmpty(x.UDF10))
                .ForEach(x => x.UDF10 = lineId.ToString());
        }
    }
}
