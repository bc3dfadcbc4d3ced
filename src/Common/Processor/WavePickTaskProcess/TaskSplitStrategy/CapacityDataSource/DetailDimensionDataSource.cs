/*
 * Works out how much container space one pick-task detail takes when space is measured by
 * packaging. CalcCapacity loads the detail's pack and checks the pack quantity, the matching pack
 * detail and the figures the container limits need. A detail with a full-case flag is grouped with
 * its related details and counted as one pack; any other detail stands alone and is counted in
 * whole packs, rounded up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.CapacityDataSource
{
    /// <summary>
    /// 单据明细维度计算任务容量
    /// </summary>
    public class DetailDimensionDataSource : DimensionDataSourceBase
    {
        private ISkuPackService skuPackService;
        /// <summary>
        /// Details keyed by full-case flag. The dictionary is built lazily from the first details
        /// list seen and reused by later calls on this instance; a flag it lacks is added from the
        /// current call's list.
        /// </summary>
        private Dictionary<string, List<WavePickTaskReturn>> wholeFlags;

        public DetailDimensionDataSource(ISkuPackService skuPackService, ITaskContainerRuleRelatedData ruleRelatedData) : base(ruleRelatedData)
        {
            this.skuPackService = skuPackService;
        }

        public override TaskContainerCapacity.TaskContainerCapacity CalcCapacity(WavePickTaskReturn d, List<WavePickTaskReturn> details)
        {
            // The zero check runs before the lookup by PACK_QTY, so a zero quantity is reported
            // with its stock context rather than as a missing pack detail.
            skuPackService.Init(d.PACK_ID);
            CheckPackQty(d);
            pack_detail packDetail = skuPackService.GetPackByPackQty(d.PACK_QTY);
            CheckExistPackDetail(d, packDetail);
            CheckContaierLimitSetting(packDetail);
            // A non-empty FCL_LOGO takes the full-case path; a null or empty flag is sized per
            // detail.
            if (!string.IsNullOrEmpty(d.FCL_LOGO))
            {
                return CalcCapacityByWholeCaseFlag(d, details, packDetail);
            }
            return CalcCapacityByDetailPackLevel(d, packDetail);
        }

        private void CheckContaierLimitSetting(pack_detail packDetail)
        {
            // Each enabled limit requires the matching pack figure to be positive. This depends
            // only on the rules, not on the disable switches.
            List<ContainerTaskLimit> limits = ruleRelatedData.ContainerLimits;

            if (limits.Contains(ContainerTaskLimit.体积限制))
            {
                if (packDetail.VOLUME.GetValueOrDefault() <= 0)
                {
                    throw new BusinessException(string.Format(C.R("包装[{0}]层级[{1}]没有设置体积"), packDetail.PACK_ID
                        , packDetail.PACK_LEVEL));
                }
            }

            if (limits.Contains(ContainerTaskLimit.重量限制))
            {
                if (packDetail.TARE.GetValueOrDefault() <= 0)
                {
                    throw new BusinessException(string.Format(C.R("包装[{0}]层级[{1}]没有设置皮重"), packDetail.PACK_ID
                        , packDetail.PACK_LEVEL));
                }
            }
        }

        private TaskContainerCapacity.TaskContainerCapacity CalcCapacityByWholeCaseFlag(WavePickTaskReturn d, List<WavePickTaskReturn> details, pack_detail packDetail)
        {
            List<WavePickTaskReturn> queryDetail = null;
            // At pack level "4" the group is every detail sharing this one's LPN and location;
            // other levels group by the full-case flag.
            if (packDetail.PACK_LEVEL == "4")
            {
                queryDetail = details.Where(n => n.LPN_ID == d.LPN_ID && n.LOC == d.LOC).ToList();
            }
            else
            {
                if (wholeFlags == null)
                {
                    wholeFlags = details.Where(n => !string.IsNullOrEmpty(n.FCL_LOGO))
                    .GroupBy(n => n.FCL_LOGO)
                    .ToDictionary(n => n.Key, n => n.ToList());
                }
                if (!wholeFlags.ContainsKey(d.FCL_LOGO))
                {
                    wholeFlags.Add(d.FCL_LOGO, details.Where(n => n.FCL_LOGO == d.FCL_LOGO).ToList());
                }
                queryDetail = wholeFlags[d.FCL_LOGO];
            }

            // The whole group counts as one pack: five grouped details with a pack volume of 0.4
            // give Volume 0.4, not 2.0.
            var capacity = new TaskContainerCapacity.TaskContainerCapacity
            {
                Details = queryDetail,
                Capacity = new ContainerCapacity
                {
                    PackQty = packDetail.PACK_QTY.GetValueOrDefault(),
                    SingleVolume = IsDisableVolume ? 0 : packDetail.VOLUME.GetValueOrDefault(),
                    SingleWeight = IsDisableWeight ? 0 : packDetail.TARE.GetValueOrDefault()
                }
            };
            capacity.Capacity.Volume = capacity.Capacity.SingleVolume;
            capacity.Capacity.Weight = capacity.Capacity.SingleWeight;

            return capacity;
        }

        private TaskContainerCapacity.TaskContainerCapacity CalcCapacityByDetailPackLevel(WavePickTaskReturn d, pack_detail packDetail)
        {
            // Example: PICKED_QTY 25 and PACK_QTY 12 give caseQty 3, so a pack volume of 0.5
            // yields Volume 1.5 and a tare of 2 yields Weight 6.
            decimal caseQty = GetCaseQty(d, packDetail.PACK_QTY.Value);
            var capacity = new TaskContainerCapacity.TaskContainerCapacity
            {
                Details = new List<WavePickTaskReturn> { d },
                Capacity = new ContainerCapacity
                {
                    PackQty = packDetail.PACK_QTY.Value,
                    SingleVolume = IsDisableVolume ? 0 : packDetail.VOLUME.GetValueOrDefault(),
                    SingleWeight = IsDisableWeight ? 0 : packDetail.TARE.GetValueOrDefault()
                }
            };
            capacity.Capacity.Volume = capacity.Capacity.SingleVolume * caseQty;
            capacity.Capacity.Weight = capacity.Capacity.SingleWeight * caseQty;

            return capacity;
        }

        private void CheckPackQty(WavePickTaskReturn d)
        {
            // The message lists order, SKU, pack, quantity, lot, location and LPN so the stock row
            // can be traced.
            if (d.PACK_QTY == 0)
            {
                throw new BusinessException(string.Format(C.R("订单[{0}]货品[{1}]包装[{2}]数量[{3}]为0,库存批次[{4}]货位[{5}]LPN[{6}]"),
                    d.SHIPPING_ORDER_ID, d.SKU_ID, d.PACK_ID, d.PACK_QTY, d.LOT, d.LOC, d.LPN_ID));
            }
        }

        private void CheckExistPackDetail(WavePickTaskReturn d, pack_detail packDetail)
        {
            // A null from the lookup fails here, before any field of the pack detail is read.
            if (packDetail == null)
            {
                throw new BusinessException(string.Format(C.R("订单[{0}]货品[{1}]包装[{2}]数量[{3}]不存在包装明细,库存批次[{4}]货位[{5}]LPN[{6}]"),
                    d.SHIPPING_ORDER_ID, d.SKU_ID, d.PACK_ID, d.PACK_QTY, d.LOT, d.LOC, d.LPN_ID));
            }
        }
    }
}
