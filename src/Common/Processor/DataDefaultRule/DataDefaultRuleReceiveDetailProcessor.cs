/*
 * Data default rule processor for receipt detail history, under type "ReceiveDetail". Its
 * constraint tables are RECEIPT, RECEIPT_DETAIL and SKU, and its current table is
 * RECEIPT_DETAIL_HISTORY. SetReceiptDetailHistoryData hands the DTO to the condition processor and
 * merges the source data CommonMethod derives from it into fromDatas. GetPrimaryData serves
 * registered processor data first and loads rows through crud only when none is registered.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebMVC;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleReceiveDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleReceiveDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "ReceiveDetail";


        protected override List<string> ConstraintsTableNames => new List<string>()
        {
            "RECEIPT",
            "RECEIPT_DETAIL",
            "SKU",
        };


        protected override IEnumerable<string> CurrentTableNames => new string[] 
        {
            "RECEIPT_DETAIL_HISTORY"
        };

        protected override string PrimaryOrderType => "ReceiveDetail";


        public void SetReceiptDetailHistoryData(ReceiptDetailHistoryEditDTO detail) 
        {
            SetConditionProcessorData(detail);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptDetailHistoryData(detail));
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // The processor data key is always "RECEIPT", not tableName, so when receipt data is
            // registered it is returned for every table name asked for.
            var orderData = GetPrimaryDataByProcessorDataKey("RECEIPT");
            if (orderData == null)
            {
                // Without registered data, database loading needs the history DTO's keys, so any
                // other item type yields null.
                if (!(item is ReceiptDetailHistoryEditDTO History))
                {
                    return null;
                }

                // Upper-casing makes the match case-insensitive; for example, "receipt_udf"
                // selects the RECEIPT_UDF branch.
                string upperTableName = tableName.ToUpper();
                switch (upperTableName)
                {
                    case "RECEIPT_DETAIL_HISTORY":
                        // The history row loads by its GUID, header tables load by RECEIPT_ID
                        // alone, and the detail-level tables load by RECEIPT_ID plus
                        // RECEIPT_LINE_ID.
                        return crud.GetByID<receipt_detail_history>(History.GUID);
                    case "RECEIPT":
                        return crud.GetByID<receipt>(History.RECEIPT_ID);
                    case "RECEIPT_ARRIVAL":
                        return crud.GetByID<receipt_arrival>(History.RECEIPT_ID);
                    case "RECEIPT_TRANSPORT":
                        return crud.GetByID<receipt_transport>(History.RECEIPT_ID);
                    case "RECEIPT_TRADE_PARTNER":
                        return crud.GetByID<receipt_trade_partner>(History.RECEIPT_ID);
                    case "RECEIPT_UDF":
                        return crud.GetByID<receipt_udf>(History.RECEIPT_ID);
                    case "RECEIPT_DETAIL":
                        return crud.GetByID<receipt_detail>(History.RECEIPT_ID, History.RECEIPT_LINE_ID);
                    case "RECEIPT_DETAIL_UDF":
                        return crud.GetByID<receipt_detail_udf>(History.RECEIPT_ID, History.RECEIPT_LINE_ID);
                    case "RECEIPT_DETAIL_LOT":
                        return crud.GetByID<receipt_detail_lot>(History.RECEIPT_ID, History.RECEIPT_LINE_ID);
                    default: 
                        // A table name outside this list raises a BusinessException built from
                        // localized resources and the name asked for.
                        throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("WMS7BaseController_000054"), tableName));
                }
            }
            return orderData;
        }
    }
}
