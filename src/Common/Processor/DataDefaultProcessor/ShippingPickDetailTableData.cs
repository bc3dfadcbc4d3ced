/*
 * Supplies the pick-list source to TableDataProvide, backed by the v_shipping_pick_list model; the
 * constructor only forwards the work context.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 出库拣货单一览数据源
    /// </summary>
    public class ShippingPickDetailTableData : TableDataProvide
    {
        public ShippingPickDetailTableData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// Maps the key "v_shipping_pick_list" to its model, looked up by primary key; a new
        /// dictionary is built on each read.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
               {
                   { "v_shipping_pick_list", new TableParamter { Table = typeof(v_shipping_pick_list),ParamType=TableParamType.Primarykey} },
               };
    }
}
