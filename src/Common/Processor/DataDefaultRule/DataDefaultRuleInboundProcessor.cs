/*
 * Sets up default-rule processing for inbound receipt headers, constrained only by the RECEIPT
 * table. The receipt DTO reaches the base class through SetReceiptData, and GetFromData offers no
 * source data.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleInboundProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleInboundProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "Inbound";

        protected override List<string> ConstraintsTableNames => new List<string> { "RECEIPT" };

        public void SetReceiptData(ReceiptEditDTO order)
        {
            SetConditionProcessorData(order);
        }

        protected override object GetFromData<T>(T item, string tableName)
        {
            // default for object is null, so every item and table name gets null.
            return default;
        }
    }
}
