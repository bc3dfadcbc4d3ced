/*
 * Supplies the shipping-order list source to TableDataProvide; the constructor only forwards the
 * work context.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 出库单一览数据源
    /// </summary>
    public class ShippingTableData : TableDataProvide
    {
        public ShippingTableData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// Maps the key "shipping_order" to its entity, looked up by primary key; a new dictionary
        /// is built on each read.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
               {
                   { "shipping_order", new TableParamter { Table = typeof(shipping_order),ParamType=TableParamType.Primarykey} },
               };
    }
}
