/*
 * Registers disassembly_order as this provider's single table, mapped to the disassembly_order
 * model with a plain primary key; all other key resolution is inherited unchanged from
 * TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class DisassemblyOrderTableData : TableDataProvide
    {
        public DisassemblyOrderTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"disassembly_order", new TableParamter{Table = typeof(disassembly_order), ParamType = TableParamType.Primarykey } },
        };
    }
}
