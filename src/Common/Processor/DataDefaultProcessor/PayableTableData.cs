/*
 * Resolves the id "billing_payable" to a billing_payable row by primary key and nothing else,
 * because this map replaces the base sku and container entries. The key value is read from the
 * stored record through the PrimaryField given to InitPropertyInfo.
 */
using Quantum.Framework;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 应付费单
    /// </summary>
    public  class PayableTableData : TableDataProvide
    {
        public PayableTableData(IWmsWorkContext unity) : base(unity)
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
                    { "billing_payable",new TableParamter(){Table=typeof(billing_payable),ParamType=TableParamType.Primarykey}},
                };
            }
        }


    }
}
