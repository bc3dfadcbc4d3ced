/*
 * CalcCapacity has the same signature as the one in IDimensionDataSource, for one detail within
 * its list; Refresh takes a ContainerCapacity together with a decimal maximum put-in quantity.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    /// <summary>
    /// 任务生成的容器容量
    /// </summary>
    public interface ITaskContainerCapacity
    {
        TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details);
        void Refresh(ContainerArrange.ContainerCapacity capacity, decimal maxPutinQty);
    }
}
