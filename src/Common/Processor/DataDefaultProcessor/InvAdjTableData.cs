/*
 * Registers inv_adj as this provider's single table, mapped to the inv_adj model with a plain
 * primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class InvAdjTableData : TableDataProvide
    {
        public InvAdjTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"inv_adj", new TableParamter{Table = typeof(inv_adj), ParamType = TableParamType.Primarykey } },
        };
    }
}
