/*
 * Supplies dimension-based capacity for wave pick tasks: DisableVolume and DisableWeight take no
 * arguments, and CalcCapacity returns a TaskContainerCapacity for one detail given the whole
 * detail list.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    public interface IDimensionDataSource
    {
        void DisableVolume();
        void DisableWeight();
        TaskContainerCapacity.TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details);
    }
}
