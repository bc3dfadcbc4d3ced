/*
 * Resolves "billing_pay_statement" to a billing_pay_statement row by primary key. Any other table
 * id, including the base sku and container ids, returns null here. A missing PrimaryField in
 * InitPropertyInfo makes the key lookup throw NotImplementedException.
 */
using Quantum.Framework;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 支付对账表
    /// </summary>
    public class PaymentStatementTableData : TableDataProvide
    {
        public PaymentStatementTableData(IWmsWorkContext unity) : base(unity)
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
                    { "billing_pay_statement",new TableParamter(){Table=typeof(billing_pay_statement),ParamType=TableParamType.Primarykey}},
                };
            }
        }


    }
}
