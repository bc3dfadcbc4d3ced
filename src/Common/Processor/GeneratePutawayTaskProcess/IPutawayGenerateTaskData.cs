/*
 * Receives putaway details through IDataProcessorAndFilter and exposes putaway_task_detail rows
 * through Data.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    /// <summary>
    /// 提供自定义上架任务所使用的上架单的能力
    /// </summary>
    public interface IPutawayGenerateTaskData : IDataProcessorAndFilter<putaway_detail>
    {
        List<putaway_task_detail> Data { get; }
    }
}
