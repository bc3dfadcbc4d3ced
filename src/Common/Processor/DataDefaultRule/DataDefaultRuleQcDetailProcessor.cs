/*
 * Sets up default-rule processing for qc_detail lines, constrained by the receipt, receipt detail,
 * QC, QC detail and SKU tables. Callers register SKU, QC, QC detail, receipt and receipt detail
 * data through the Set methods, which pass each to SetConditionProcessorData and extend fromDatas.
 * GetSkuId and GetPrimaryData both read from the qc_detail entity. GetSkuId supplies its SKU_ID,
 * and GetPrimaryData loads QC and receipt rows by the line's keys.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleQcDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleQcDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string PrimaryOrderType => "QcDetail";

        protected override string Type => "QcDetail";

        protected override List<string> ConstraintsTableNames => new List<string>
        {
            "RECEIPT",
            "RECEIPT_DETAIL",
            "QC",
            "QC_DETAIL",
            "SKU"
        };

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                return new[]
                {
                    "QC_DETAIL"
                };
            }
        }

        protected override string GetSkuId<T>(T item)
        {
            // The as cast makes any item that is not a qc_detail, or null, give a null SKU id
            // instead of throwing.
            return (item as qc_detail)?.SKU_ID;
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // The key is fixed to QC_DETAIL, so a stored value there is returned for QC and
            // RECEIPT requests too.
            var keyData = GetPrimaryDataByProcessorDataKey("QC_DETAIL");
            if (keyData != default(object))
            {
                return keyData;
            }
            // Any other item type, null included, gives null.
            if (!(item is qc_detail detail))
            {
                return null;
            }
            // Header tables use a single id, QC_ID or RECEIPT_ID. Detail tables use that id
            // together with its line number, LINE_ID or RECEIPT_LINE_ID.
            switch (tableName.ToUpper())
            {
                case "QC":
                    return crud.GetByID<qc>(detail.QC_ID);
                case "QC_DETAIL":
                    return crud.GetByID<qc_detail>(detail.QC_ID, detail.LINE_ID);
                case "RECEIPT":
                    return crud.GetByID<receipt>(detail.RECEIPT_ID);
                case "RECEIPT_DETAIL":
                    return crud.GetByID<receipt_detail>(detail.RECEIPT_ID, detail.RECEIPT_LINE_ID);
                // Other names, SKU among them, throw a BusinessException.
                default:
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("Inbound_000252"), tableName));
            }
        }


        public void SetSkuData(SkuEditDTO skuDto)
        {
            SetConditionProcessorData(skuDto);
            // fromDatas is passed into DefAddRange and replaced by its result, so data from
            // earlier Set calls is kept in the input.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(skuDto));
        }

        public void SetQcData(qc order)
        {
            SetConditionProcessorData(order);
            // The qc entity is added as a one-entry map keyed by its own type.
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<System.Type, object> { { typeof(qc), order } });
        }

        public void SetQcDetailData(qc_detail qcDetaiModel)
        {
            SetConditionProcessorData(qcDetaiModel);
            // Keyed by typeof(qc_detail), the same type GetPrimaryData and GetSkuId expect as the
            // item.
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<System.Type, object> { { typeof(qc_detail), qcDetaiModel } });
        }

        public void SetReceiptData(ReceiptEditDTO receiptModel)
        {
            SetConditionProcessorData(receiptModel);
            // The receipt DTO is turned into its map by GetDefReceiptData before being combined
            // with fromDatas.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptData(receiptModel));
        }

        public void SetReceiptDetailData(ReceiptDetailEditDTO receiptDetailModel)
        {
            SetConditionProcessorData(receiptDetailModel);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptDetailData(receiptDetailModel));
        }
    }
}
