/*
 * Sets up default-rule processing for QC headers, constrained by the QC and RECEIPT tables, with
 * QC as the current table. SetReceiptData and SetQcData register their data with the condition
 * processor and extend fromDatas; the QC entity goes in under typeof(qc). GetFromData returns the
 * value stored under RECEIPT when there is one. Otherwise it loads a receipt from a qc_detail
 * item's RECEIPT_ID.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleQcProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleQcProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "Qc";

        /// <summary>
        /// A new two-name list is built on each read.
        /// </summary>
        protected override List<string> ConstraintsTableNames => new List<string>
        {
            "QC",
            "RECEIPT"
        };

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                return new[]
                {
                    "QC"
                };
            }
        }

        public void SetReceiptData(ReceiptEditDTO receiptModel)
        {
            SetConditionProcessorData(receiptModel);
            // The current fromDatas is passed into DefAddRange and replaced by its result.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefReceiptData(receiptModel));
        }

        public void SetQcData(qc order)
        {
            SetConditionProcessorData(order);
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<System.Type, object> { { typeof(qc), order } });
        }

        protected override object GetFromData<T>(T item, string tableName)
        {
            // A non-null result under RECEIPT is returned whatever tableName is asked for.
            var keyData = GetPrimaryDataByProcessorDataKey("RECEIPT");
            if (keyData != default(object))
            {
                return keyData;
            }
            // The item must be a qc_detail; a qc header or null gives null.
            if (!(item is qc_detail qcDetail))
            {
                return null;
            }
            // Only RECEIPT is handled, compared after ToUpper.
            switch (tableName.ToUpper())
            {
                case "RECEIPT":
                    return crud.GetByID<receipt>(qcDetail.RECEIPT_ID);
                // Any other name, QC included, throws a BusinessException with a
                // resource-formatted message that includes the table name.
                default:
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("Outbound_001250"), C.R("质检单"), tableName));
            }
        }
    }
}
