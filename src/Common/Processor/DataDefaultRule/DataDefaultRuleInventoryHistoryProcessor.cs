/*
 * Sets up default-rule processing for inventory_history records, with INVENTORY_HISTORY and SKU as
 * the default constraint tables. SetInventoryData registers the history entity itself rather than
 * an edit DTO. InitConditionProcessorTableMap binds the INVENTORY_HISTORY name to the
 * inventory_history type. PrimaryOrderType is null, and GetPrimaryData throws for any table.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleInventoryHistoryProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleInventoryHistoryProcessor(IWmsWorkContext unity) : base(unity)
        {
            defaultConstraintsTableNames = new List<string>()
            {
                "INVENTORY_HISTORY",
                "SKU",
            };
        }

        protected override string Type => "InventoryHistory";

        private List<string> constraintsTableNames = null;
        private readonly List<string> defaultConstraintsTableNames;
        /// <summary>
        /// While constraintsTableNames is null, this falls back to the list built in the
        /// constructor.
        /// </summary>
        protected override List<string> ConstraintsTableNames => constraintsTableNames ?? defaultConstraintsTableNames;

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                yield return "INVENTORY_HISTORY";
            }
        }

        protected override string PrimaryOrderType => null;

        protected override void InitConditionProcessorTableMap()
        {
            // Binds the table name to the same entity type that SetInventoryData accepts.
            RegisterConditionProcessorTableMap("INVENTORY_HISTORY", typeof(inventory_history));
        }

        public void SetInventoryData(inventory_history data)
        {
            SetConditionProcessorData(data);
        }
        /// <summary>
        /// Unlike the receipt processors, the SKU is only registered with the condition processor;
        /// it is not added to fromDatas.
        /// </summary>
        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
        }
        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // Throws whatever the item or table name, with the table name in the
            // resource-formatted message.
            throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("InboundInfoService_000052"), tableName));
        }
    }
}
