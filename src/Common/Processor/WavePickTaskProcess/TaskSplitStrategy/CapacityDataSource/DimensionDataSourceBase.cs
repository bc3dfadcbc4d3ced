/*
 * Common base for sources that size a pick-task detail for container packing. It holds the
 * container rule data for subclasses, two switches that make subclasses report zero volume or
 * weight, and the rounding of a picked quantity up to whole packs.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    public abstract class DimensionDataSourceBase : IDimensionDataSource
    {
        protected ITaskContainerRuleRelatedData ruleRelatedData;

        /// <summary>
        /// Both start false and can only be turned on; no member turns them back off.
        /// </summary>
        private bool isDisableVolume;
        private bool isDisableWeight;

        /// <summary>
        /// 计算明细数据容量
        /// </summary>
        public abstract TaskContainerCapacity.TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details);

        protected DimensionDataSourceBase(ITaskContainerRuleRelatedData ruleRelatedData)
        {
            this.ruleRelatedData = ruleRelatedData;
        }

        /// <summary>
        /// 是否禁用体积限制
        /// </summary>
        protected bool IsDisableVolume => isDisableVolume;

        /// <summary>
        /// 是否禁用重量限制
        /// </summary>
        protected bool IsDisableWeight => isDisableWeight;

        /// <summary>
        /// 禁用体积限制
        /// </summary>
        public void DisableVolume()
        {
            isDisableVolume = true;
        }

        /// <summary>
        /// 禁用重量限制
        /// </summary>
        public void DisableWeight()
        {
            isDisableWeight = true;
        }

        /// <summary>
        /// 求出实际装载到容器的包装数量
        /// </summary>
        protected decimal GetCaseQty(WavePickTaskReturn d, decimal packQty)
        {
            // Rounds up, so a partial pack takes a whole one: PICKED_QTY 10 over packQty 4 is 2.5,
            // which becomes 3.
            return Math.Ceiling(d.PICKED_QTY / packQty);
        }
    }
}
