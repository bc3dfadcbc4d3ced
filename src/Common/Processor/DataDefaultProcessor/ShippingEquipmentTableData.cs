/*
 * Supplies the shipping-equipment list source to TableDataProvide; the constructor only forwards
 * the work context.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 出库设备一览数据源
    /// </summary>
    public class ShippingEquipmentTableData : TableDataProvide
    {
        public ShippingEquipmentTableData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Maps the key "shipping_equipment_detail" to its entity, looked up by primary key; a new
        /// dictionary is built on each read.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
               {
                   { "shipping_equipment_detail", new TableParamter { Table = typeof(shipping_equipment_detail),ParamType=TableParamType.Primarykey} },
               };
    }
}
