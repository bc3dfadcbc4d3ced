/*
 * Sizes pick-task details per piece from SKU master data, and separately gathers the SKU ids of a
 * detail list. SkuDimensionDataSource looks up the SKU for the detail's owner, checks the volume
 * or gross weight the container limits need, and sizes the detail as single pieces.
 * SkuIdDataSource returns a capacity carrying only the distinct SKU ids, the figure the
 * container's SKU-count limit reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    /// <summary>
    /// 货品维度计算任务容量
    /// </summary>
    public class SkuDimensionDataSource : DimensionDataSourceBase
    {
        private CacheOwnerInfo ownerInfo;

        public SkuDimensionDataSource(CacheOwnerInfo ownerInfo, ITaskContainerRuleRelatedData ruleRelatedData) : base(ruleRelatedData)
        {
            this.ownerInfo = ownerInfo;
        }

        public override TaskContainerCapacity.TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details)
        {
            sku sku = ownerInfo.GetSku(d.OWNER_ID, d.SKU_ID, false);
            CheckContaierLimitSetting(sku);
            // PackQty 1 makes each unit one piece, and totals scale with PICKED_QTY: VOLUME 0.2
            // with 15 picked gives Volume 3. A disabled dimension stays 0.
            return new TaskContainerCapacity.TaskContainerCapacity
            {
                Details = new List<WavePickTaskReturn> { d },
                Capacity = new ContainerArrange.ContainerCapacity
                {
                    PackQty = 1,
                    SingleVolume = IsDisableVolume ? 0 : sku.VOLUME.GetValueOrDefault(),
                    SingleWeight = IsDisableWeight ? 0 : sku.GROSS_WGT.GetValueOrDefault(),
                    Volume = (IsDisableVolume ? 0 : sku.VOLUME.GetValueOrDefault()) * d.PICKED_QTY,
                    Weight = (IsDisableWeight ? 0 : sku.GROSS_WGT.GetValueOrDefault()) * d.PICKED_QTY
                }
            };
        }

        private void CheckContaierLimitSetting(sku sku)
        {
            // Only the limits the rules enable are checked, against the raw SKU figures, whatever
            // the disable switches say.
            List<ContainerTaskLimit> limits = ruleRelatedData.ContainerLimits;

            if (limits.Contains(ContainerTaskLimit.体积限制))
            {
                if (sku.VOLUME.GetValueOrDefault() <= 0)
                {
                    throw new BusinessException(string.Format(C.R("货品[{0}]没有设置体积"), sku.SKU_ID));
                }
            }

            if (limits.Contains(ContainerTaskLimit.重量限制))
            {
                if (sku.GROSS_WGT.GetValueOrDefault() <= 0)
                {
                    throw new BusinessException(string.Format(C.R("货品[{0}]没有设置毛重"), sku.SKU_ID));
                }
            }
        }
    }

    /// <summary>
    /// sku数据源
    /// </summary>
    public class SkuIdDataSource : ISkuIdDataSource
    {
        public ContainerArrange.ContainerCapacity CalcCapacity(List<WavePickTaskReturn> details)
        {
            // Volume and weight keep their defaults, so only the SKU set carries information.
            return new ContainerArrange.ContainerCapacity
            {
                SkuIds = details.Select(n => n.SKU_ID).Distinct().ToHashSet()
            };
        }
    }
}
