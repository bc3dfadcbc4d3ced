/*
 * Lets GetData resolve only the table id "load_order", loading a load_order row by primary key.
 * Because this Tables map replaces the base one, ids such as "sku" or "container" return null. The
 * key field must come from InitPropertyInfo's PrimaryField, since the inherited default lookup
 * throws.
 */
using Quantum.Framework;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 装车单
    /// </summary>
    public class LoadOrderTableData : TableDataProvide
    {
        public LoadOrderTableData(IWmsWorkContext unity) : base(unity)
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
                    { "load_order",new TableParamter(){Table=typeof(load_order),ParamType=TableParamType.Primarykey}},
                };
            }
        }


    }
}
