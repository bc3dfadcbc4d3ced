/*
 * Registers inv_transfer as this provider's single table, mapped to the inv_transfer model with a
 * plain primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class InvTransferTableData : TableDataProvide
    {
        public InvTransferTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"inv_transfer", new TableParamter{Table = typeof(inv_transfer), ParamType = TableParamType.Primarykey } },
        };
    }
}
