/*
 * Tracks the load of a single container against its configured limits as pick-task capacities are
 * placed into it. Init supplies the limits. A caller asks CanPutin whether a whole capacity fits,
 * or GetMaxPutinQty how many single units fit, then records what it places with Putin. A limit of
 * zero or less turns that dimension off, and Putin only adds to the dimensions that are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange
{
    public class ContainerArrange : IContainerArrange
    {
        //容器限制配置
        private ContainerSetting containerSetting;
        //已装入的任务货品数量
        private ContainerCapacity capacity;

        public ContainerArrange()
        {
            IsEmptyContainer = true;
        }

        /// <summary>
        /// Stays true until the first Putin, even if that call adds nothing.
        /// </summary>
        public bool IsEmptyContainer { get; private set; }

        /// <summary>
        /// Created on first use, so an untouched container reads as zero volume, zero weight and no
        /// SKUs.
        /// </summary>
        private ContainerCapacity Capacity
        {
            get
            {
                if (capacity == null)
                {
                    capacity = new ContainerCapacity();
                }
                return capacity;
            }
        }

        /// <summary>
        /// If Init was never called, or was given null, a default ContainerSetting is created here.
        /// </summary>
        public ContainerSetting Setting
        {
            get
            {
                if (containerSetting == null)
                {
                    containerSetting = new ContainerSetting();
                }
                return containerSetting;
            }
        }



        public void Init(ContainerSetting containerSetting)
        {
            this.containerSetting = containerSetting;
        }

        public bool CanPutin(ContainerCapacity capacity)
        {
            // Compares totals: with a limit of 100 and 70 loaded, an incoming Volume of 40 makes
            // 110 and fails, while exactly 100 still fits.
            if (Setting.VOLUME_LIMIT > 0 && capacity.Volume + Capacity.Volume > Setting.VOLUME_LIMIT)
            {
                return false;
            }
            if (Setting.WEIGHT_LIMIT > 0 && capacity.Weight + Capacity.Weight > Setting.WEIGHT_LIMIT)
            {
                return false;
            }
            // Counts only SKUs new to the container: with a limit of 3 and {A,B} loaded, incoming
            // {B,C,D} adds 2 for a total of 4 and fails.
            if (Setting.SKU_COUNT_LIMIT > 0)
            {
                int newSkuCount = 0;
                foreach (var skuId in capacity.SkuIds)
                {
                    if (!Capacity.SkuIds.Contains(skuId))
                    {
                        newSkuCount++;
                    }
                }
                if (Capacity.SkuIds.Count + newSkuCount > Setting.SKU_COUNT_LIMIT)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses per-unit figures and keeps the tightest limit: limit 100, 70 loaded and
        /// SingleVolume 8 give floor(30/8) = 3. The SKU check is all or nothing and gives 0 when
        /// the new SKUs would not fit; if only that limit is on and the SKUs fit, the result stays
        /// decimal.MaxValue.
        /// </summary>
        public decimal GetMaxPutinQty(ContainerCapacity capacity)
        {
            decimal maxQty = decimal.MaxValue;
            if (Setting.VOLUME_LIMIT > 0)
            {
                var volumeMaxQty = Decimal.Floor((Setting.VOLUME_LIMIT - Capacity.Volume) / capacity.SingleVolume);
                maxQty = Math.Min(maxQty, volumeMaxQty);
            }

            if (Setting.WEIGHT_LIMIT > 0)
            {
                var weightMaxQty = Decimal.Floor((Setting.WEIGHT_LIMIT - Capacity.Weight) / capacity.SingleWeight);
                maxQty = Math.Min(maxQty, weightMaxQty);
            }

            if (Setting.SKU_COUNT_LIMIT > 0)
            {
                int newSkuCount = 0;
                foreach (var skuId in capacity.SkuIds)
                {
                    if (!Capacity.SkuIds.Contains(skuId))
                    {
                        newSkuCount++;
                    }
                }
                if (Setting.SKU_COUNT_LIMIT - Capacity.SkuIds.Count < newSkuCount)
                {
                    maxQty = 0;
                }
            }

            // This check runs after the figures are computed, so the method throws rather than
            // return MaxValue when no limit is set.
            if (Setting.VOLUME_LIMIT <= 0 && Setting.WEIGHT_LIMIT <= 0 && Setting.SKU_COUNT_LIMIT <= 0)
            {
                throw new ArgumentException("容器ContainerSetting未设置任何限制");
            }

            return maxQty;
        }

        public void Putin(ContainerCapacity capacity)
        {
            IsEmptyContainer = false;
            if (Setting.VOLUME_LIMIT > 0)
            {
                Capacity.Volume += capacity.Volume;
            }
            if (Setting.WEIGHT_LIMIT > 0)
            {
                Capacity.Weight += capacity.Weight;
            }
            if (Setting.SKU_COUNT_LIMIT > 0)
            {
                foreach (var skuId in capacity.SkuIds)
                {
                    Capacity.SkuIds.Add(skuId);
                }
            }
        }
    }


    public class ContainerCapacity
    {
        /// <summary>
        /// Starts with an empty set so SkuIds can be read and added to without a null check.
        /// </summary>
        public ContainerCapacity()
        {
            SkuIds = new HashSet<string>();
        }

        /// <summary>
        /// 单个容量对应的重量
        /// </summary>
        public decimal SingleWeight { get; set; }

        /// <summary>
        /// 单个容量对应的体积
        /// </summary>
        public decimal SingleVolume { get; set; }

        /// <summary>
        /// 箱规
        /// </summary>
        public decimal PackQty { get; set; }

        /// <summary>
        /// 容量对应的总重量
        /// </summary>
        public decimal Weight { get; set; }

        /// <summary>
        /// 容量对应的总体积
        /// </summary>
        public decimal Volume { get; set; }

        /// <summary>
        /// SkuId集合
        /// </summary>
        public HashSet<string> SkuIds { get; set; }

    }
}
