/*
 * Returns generated lpn records from a single parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Inv.GenerateData
{
    /// <summary>
    /// 生成Lpn,数据持久化处理
    /// </summary>
    public interface IGenerateLpnDataProcess
    {
        List<lpn> GetProcessData();
    }
}
