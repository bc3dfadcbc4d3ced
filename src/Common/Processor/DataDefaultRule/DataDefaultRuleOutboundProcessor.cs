/*
 * Sets up default-rule processing for shipping-order headers, constrained by SHIPPING_ORDER and
 * CUSTOMER. The order and customer edit DTOs reach SetConditionProcessorData through their Set
 * methods. GetFromData returns null for every input.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleOutboundProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleOutboundProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "Outbound";

        /// <summary>
        /// The list is built anew on each access, so a returned list that is changed does not
        /// affect later reads.
        /// </summary>
        protected override List<string> ConstraintsTableNames => new List<string> { "SHIPPING_ORDER", "CUSTOMER" };

        public void SetShippingOrderData(ShippingOrderEditDTO order)
        {
            SetConditionProcessorData(order);
        }

        public void SetCustomerData(CustomerEditDTO customer)
        {
            SetConditionProcessorData(customer);
        }

        protected override object GetFromData<T>(T item, string tableName)
        {
            // default for object is null, so no source data is offered for any table.
            return default;
        }
    }
}
