/*
 * Sets up default-rule processing for INV_OTRANSFER headers, constrained by that table alone.
 * SetInvOtransferData passes the edit DTO to SetConditionProcessorData, and GetFromData offers no
 * source data.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleInvOtransferProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleInvOtransferProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type
        {
            get
            {
                return "InvOtransfer";
            }
        }

        protected override List<string> ConstraintsTableNames
        {
            get
            {
                // The list is built fresh on each read, so edits to a returned list are not kept.
                return new List<string> { "INV_OTRANSFER" };
            }
        }

        public void SetInvOtransferData(InvOtransferEditDTO dto)
        {
            SetConditionProcessorData(dto);
        }

        protected override object GetFromData<T>(T item, string tableName)
        {
            // Returns null for every item and table.
            return default;
        }
    }
}
