/*
 * Sets up default-rule processing for putaway_task_detail lines, constrained by the receipt,
 * receipt detail, SKU and putaway detail tables. Callers register SKU, QC, QC detail, receipt,
 * receipt detail, receipt detail history, putaway detail and putaway task detail data through the
 * Set methods. Each Set method passes its data to SetConditionProcessorData and adds a type-keyed
 * map to the shared fromDatas. GetPrimaryData resolves receipt-side and putaway rows for a task
 * detail. It first tries the value stored under the requested table name, and otherwise loads by
 * the detail's receipt keys or FROM_GUID.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRulePutawayTaskDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRulePutawayTaskDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string PrimaryOrderType => "PutwawyTaskDetail";

        protected override string Type => "PutwawyTaskDetail";

        /// <summary>
        /// A new list is built on each read, so it cannot be changed between calls.
        /// </summary>
        protected override List<string> ConstraintsTableNames => new List<string>
        {
            "RECEIPT",
            "RECEIPT_DETAIL",
            "SKU",
            "PUTAWAY_DETAIL"
        };

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                return new[]
                {
                    "PUTAWAY_TASK_DETAIL"
                };
            }
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // Unlike the other detail processors, the key is the requested table name itself, so
            // each table can be answered by its own stored value.
            var keyData = GetPrimaryDataByProcessorDataKey(tableName);
            if (keyData != default(object))
            {
                return keyData;
            }
            // The check is against the putaway_task_detail entity, not PutawayTaskDetailEditDTO;
            // any other item, null included, yields null.
            if (!(item is putaway_task_detail taskDetail))
            {
                return null;
            }
            // The three keys are read once. Header tables use receiptId alone, detail-level tables
            // use the pair receiptId and receiptLine, and the history table uses FROM_GUID.
            var receiptId = taskDetail.RECEIPT_ID;
            var receiptLine = taskDetail.RECEIPT_LINE_ID;
            var fromGuid = taskDetail.FROM_GUID;
            switch (tableName.ToUpper())
            {
                // RECEIPT loads the receipt header; RECEIPT_ARRIVAL loads a receipt_arrival record.
                case "RECEIPT":
                    return crud.GetByID<receipt>(receiptId);
                case "RECEIPT_ARRIVAL":
                    return crud.GetByID<receipt_arrival>(receiptId);
                case "RECEIPT_TRANSPORT":
                    return crud.GetByID<receipt_transport>(receiptId);
                case "RECEIPT_TRADE_PARTNER":
                    return crud.GetByID<receipt_trade_partner>(receiptId);
                case "RECEIPT_UDF":
                    return crud.GetByID<receipt_udf>(receiptId);
                case "RECEIPT_DETAIL":
                    return crud.GetByID<receipt_detail>(receiptId, receiptLine);
                case "RECEIPT_DETAIL_UDF":
                    return crud.GetByID<receipt_detail_udf>(receiptId, receiptLine);
                case "RECEIPT_DETAIL_LOT":
                    return crud.GetByID<receipt_detail_lot>(receiptId, receiptLine);
                // The name matched here is PUTAWAY_DETAIL, as in the constraint tables.
                case "PUTAWAY_DETAIL":
                    return crud.GetByID<putaway_detail>(receiptId, receiptLine);
                case "RECEIPT_DETAIL_HISTORY":
                    return crud.GetByID<receipt_detail_history>(fromGuid);
                // Any name not listed, SKU for example, throws a BusinessException.
                default:
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("InboundInfoService_000052"), tableName));
            }
        }

        public void SetSkuData(SkuEditDTO skuDto)
        {
            SetConditionProcessorData(skuDto);
            // fromDatas is passed into DefAddRange and replaced by its result, so earlier Set
            // calls carry forward.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(skuDto));
        }

        public void SetQcData(qc order)
        {
            SetConditionProcessorData(order);
            // The raw qc entity is wrapped in a one-entry map keyed by typeof(qc) before it goes
            // to DefAddRange.
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<System.Type, object> { { typeof(qc), order } });
        }

        public void SetQcDetailData(qc_detail qcDetaiModel)
        {
            SetConditionProcessorData(qcDetaiModel);
            // Same pattern as SetQcData, keyed by typeof(qc_detail).
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<System.Type, object> { { typeof(qc_detail), qcDetaiModel } });
        }

        public void SetReceiptData(ReceiptEditDTO receiptModel)
        {
            SetConditionProcessorData(receiptModel);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptData(receiptModel));
        }

        public void SetReceiptDetailData(ReceiptDetailEditDTO receiptDetailModel)
        {
            SetConditionProcessorData(receiptDetailModel);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptDetailData(receiptDetailModel));
        }

        public void SetReceiptDetailHistoryData(ReceiptDetailHistoryEditDTO detail)
        {
            SetConditionProcessorData(detail);
            // History data is turned into its map by GetDefReceiptDetailHistoryData before being
            // added.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptDetailHistoryData(detail));
        }

        public void SetPutawayDetailData(PutawayDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefPutawayDetailData(detail));
        }
        /// <summary>
        /// This registers the edit DTO, while GetPrimaryData reads keys only from a
        /// putaway_task_detail entity item.
        /// </summary>
        public void SetPutawayTaskDetailData(PutawayTaskDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefPutawayTaskDetailData(detail));
        }
    }
}
