/*
 * Computes a task container capacity from one wave pick task together with the full detail list.
 * Volume and weight can each be switched off through separate calls.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    /// <summary>
    /// 基于尺寸计算订单容量
    /// </summary>
    public interface IDimensionDataSource
    {
        /// <summary>
        /// Takes both the single task and the whole list, so the capacity can be computed in the
        /// context of all the details.
        /// </summary>
        TaskContainerCapacity.TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details);

        /// <summary>
        /// 禁用容积
        /// </summary>
        void DisableVolume();
        /// <summary>
        /// 禁用重量
        /// </summary>
        void DisableWeight();
    }
}
