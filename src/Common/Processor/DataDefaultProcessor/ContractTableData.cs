/*
 * Registers billing_contract as this provider's single table, mapped to the billing_contract model
 * with a plain primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class ContractTableData : TableDataProvide
    {
        public ContractTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"billing_contract", new TableParamter{Table = typeof(billing_contract), ParamType = TableParamType.Primarykey } },
        };
    }
}
