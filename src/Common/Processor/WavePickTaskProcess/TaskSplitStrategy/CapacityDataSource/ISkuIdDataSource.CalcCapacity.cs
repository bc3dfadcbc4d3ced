/*
 * Computes a ContainerCapacity from a list of wave pick task details in one call.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    /// <summary>
    /// 基于容器数量计算订单容量
    /// </summary>
    public interface ISkuIdDataSource
    {
        ContainerCapacity CalcCapacity(List<WavePickTaskReturn> details);
    }
}
