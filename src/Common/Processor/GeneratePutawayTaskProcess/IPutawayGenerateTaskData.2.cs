/*
 * Extends the processor-and-filter contract for putaway_detail and exposes the resulting putaway
 * task details as Data.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    /// <summary>
    /// 上架生成任务依据
    /// </summary>
    public interface IPutawayGenerateTaskData: IDataProcessorAndFilter<putaway_detail>
    {
        List<putaway_task_detail> Data { get; }
    }
}
