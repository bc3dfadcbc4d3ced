/*
 * Rule processor for shipping containers, type "ShippingContainer". Its only constraint table,
 * SHIPPING_CONTAINER, is mapped to ShippingContainerEditDTO for condition evaluation.
 * SetShippingContainerData hands the DTO to the condition processor. GetFromData always returns
 * null, so this processor loads no source record of its own.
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
    public class DataDefaultRuleShippingContainerProcessor : DataDefaultRuleAbstractProcessor
    {
        public DataDefaultRuleShippingContainerProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "ShippingContainer";


        protected override void InitConditionProcessorTableMap()
        {
            // This mapping links the constraint table name to the DTO type that
            // SetShippingContainerData supplies.
            RegisterConditionProcessorTableMap("SHIPPING_CONTAINER", typeof(ShippingContainerEditDTO));
        }


        protected override List<string> ConstraintsTableNames => new List<string>()
        {
            "SHIPPING_CONTAINER",
        };


        public void SetShippingContainerData(ShippingContainerEditDTO order)
        {
            this.SetConditionProcessorData(order);
        }


        protected override object GetFromData<T>(T item, string tableName)
        {
            return null;
        }
    }
}
