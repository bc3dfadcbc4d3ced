/*
 * Receives assembly pick details as process data, each mapped to a decimal quantity.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 代替引用SCM.WMS7.Service.Outbound.Pick的数据传递
    /// </summary>
    public interface IAssemblyCancelPickDataProvide
    {
        void SetProcessData(Dictionary<assembly_pick_detail, decimal> processData);
    }

}
