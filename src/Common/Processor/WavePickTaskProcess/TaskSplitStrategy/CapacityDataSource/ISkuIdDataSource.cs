/*
 * Computes a ContainerCapacity from a whole list of wave pick task details; unlike the dimension
 * source, it takes no single detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    public interface ISkuIdDataSource
    {
        ContainerArrange.ContainerCapacity CalcCapacity(List<WavePickTaskReturn> details);
    }
}
