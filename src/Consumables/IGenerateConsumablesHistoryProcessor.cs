/*
 * Turns one ConsumablesHistoryGenrateData request into a list of consumables_history records.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Consumables
{
    /// <summary>
    /// 生成耗材历史记录处理器
    /// </summary>
    public interface IGenerateConsumablesHistoryProcessor
    {
        List<consumables_history> Generate(ConsumablesHistoryGenrateData request);
    }
}
