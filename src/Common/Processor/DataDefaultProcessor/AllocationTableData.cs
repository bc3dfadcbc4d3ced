/*
 * Registers shipping_order as this provider's single table, mapped to the shipping_order model
 * with a plain primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class AllocationTableData : TableDataProvide
    {
        public AllocationTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"shipping_order", new TableParamter{Table = typeof(shipping_order), ParamType = TableParamType.Primarykey } },
        };
    }
}
