/*
 * Receives a list of stockup guid strings as the data to process.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 代替引用SCM.WMS7.Service.Outbound.Pick的数据传递
    /// </summary>
    public interface IAssemblyStockupConfirmDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }

}
