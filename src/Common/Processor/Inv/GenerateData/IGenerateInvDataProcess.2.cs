/*
 * Returns generated vinventory rows from a single parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Inv.GenerateData
{
    /// <summary>
    /// 生成库存
    /// </summary>
    public interface IGenerateInvDataProcess
    {
        List<vinventory> GetProcessData();
    }
}
