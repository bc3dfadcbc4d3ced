/*
 * Registers vinv_lot_loc_lpn_case as this provider's single table, mapped to the model of that
 * name with a plain primary key; all key resolution is inherited from TableDataProvide.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class InventoryTableData : TableDataProvide
    {
        public InventoryTableData(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            {"vinv_lot_loc_lpn_case", new TableParamter{Table = typeof(vinv_lot_loc_lpn_case), ParamType = TableParamType.Primarykey } },
        };
    }
}
