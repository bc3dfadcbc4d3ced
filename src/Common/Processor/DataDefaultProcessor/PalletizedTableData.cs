/*
 * Maps only "receipt" to a receipt entity loaded by primary key, the same entry the putaway and
 * receiving providers use. Other ids give null. The key property must be supplied through
 * InitPropertyInfo, because the default key-field lookup is not overridden here.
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
    public class PalletizedTableData : TableDataProvide
    {
        public PalletizedTableData(IWmsWorkContext unity) : base(unity)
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
                    { "receipt",new TableParamter(){Table=typeof(receipt),ParamType=TableParamType.Primarykey}},
                };
            }
        }


    }
}
