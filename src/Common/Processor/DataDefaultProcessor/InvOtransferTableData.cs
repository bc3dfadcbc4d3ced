/*
 * Registers inv_otransfer as this provider's single table, mapped to the inv_otransfer model with
 * a plain primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class InvOtransferTableData : TableDataProvide
    {
        public InvOtransferTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"inv_otransfer", new TableParamter{Table = typeof(inv_otransfer), ParamType = TableParamType.Primarykey } },
        };
    }
}
