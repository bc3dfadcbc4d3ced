/*
 * Receives the stockup entries to cancel as a list of string identifiers, passed in through
 * SetProcessData.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyCancelStockupDataProvide
    {
        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="stockupGuids"></param>
        void SetProcessData(List<string> stockupGuids);
    }
}
