/*
 * Maps "receipt_equipment_detail" to a receipt_equipment_detail row fetched by primary key.
 * Because this map replaces the base one, sku and container ids return null. The key property has
 * to be configured through InitPropertyInfo, since the default lookup is not overridden.
 */
using Quantum.Framework;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 入库单抽象数据层
    /// </summary>
    public class ReceiptEquipmentTableData : TableDataProvide
    {
        public ReceiptEquipmentTableData(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 配置模块key:原始表id value:数据配置
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables
        {
            get
            {
                return new Dictionary<string, TableParamter>()
                {
                    { "receipt_equipment_detail",new TableParamter(){Table=typeof(receipt_equipment_detail),ParamType=TableParamType.Primarykey }},
                };
            }
        }


    }
}
