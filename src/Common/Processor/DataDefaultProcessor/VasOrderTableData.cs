/*
 * Supplies the value-added service order list source to TableDataProvide; the constructor only
 * forwards the work context.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 增值服务单一览数据源
    /// </summary>
    public class VasOrderTableData : TableDataProvide
    {
        public VasOrderTableData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// Maps the key "vas_order" to its entity, looked up by primary key; a new dictionary is
        /// built on each read.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
               {
                   { "vas_order", new TableParamter { Table = typeof(vas_order),ParamType=TableParamType.Primarykey} },
               };
    }
}
