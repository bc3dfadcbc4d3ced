/*
 * Lets GetData load a receipt_detail_history row for the id "receipt_detail_history", using one
 * primary-key value read from the stored record. Every other id yields null. With no PrimaryField
 * given to InitPropertyInfo, the base default lookup throws NotImplementedException.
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
    public class ReceiptDetailHistoryTableData : TableDataProvide
    {
        public ReceiptDetailHistoryTableData(IWmsWorkContext unity) : base(unity)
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
                       { "receipt_detail_history" ,new TableParamter(){Table=typeof(receipt_detail_history),ParamType=TableParamType.Primarykey }},
                };
            }
        }


    }
}
