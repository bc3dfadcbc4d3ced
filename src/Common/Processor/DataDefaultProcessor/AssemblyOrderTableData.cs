/*
 * Registers assembly_order as this provider's single table, mapped to the assembly_order model
 * with a plain primary key; all key resolution is inherited unchanged from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class AssemblyOrderTableData : TableDataProvide
    {
        public AssemblyOrderTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"assembly_order", new TableParamter{Table = typeof(assembly_order), ParamType = TableParamType.Primarykey } },
        };
    }
}
