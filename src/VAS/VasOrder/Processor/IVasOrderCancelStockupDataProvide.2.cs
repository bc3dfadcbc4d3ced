/*
 * Receives the vas order stockup entries to cancel as a list of string identifiers, through
 * SetProcessData.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderCancelStockupDataProvide
    {
        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="stockupGuids"></param>
        void SetProcessData(List<string> stockupGuids);
    }
}
