/*
 * Computes the container capacity of one wave pick task within its detail list. It also refreshes
 * a ContainerCapacity with a maximum put-in quantity.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity
{
    /// <summary>
    /// 订单任务容器容量
    /// </summary>
    public interface ITaskContainerCapacity
    {
        TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details);

        void Refresh(ContainerCapacity capacity, decimal maxPutinQty);
    }
}
