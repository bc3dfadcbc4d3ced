/*
 * Removes wave preview groups that hold fewer orders than a required count. For each group, the
 * required count comes from the SO_UDF2 value of the shipping_udf row of one order in the group.
 * When no order has that value, the group's own order count is used, so the group is kept.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.Filter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    /// <summary>
    /// 波次过滤-TALNEDOR
    /// </summary>
    public class WaveFilterProcess : IWaveFilterProcess
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        CacheShippingOrderRelatedData releatedDate;


        public WaveFilterProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.releatedDate = unity.Resolve<CacheShippingOrderRelatedData>();
        }
        /// <summary>
        /// 过滤
        /// </summary>
        /// <param name="waveGrps"></param>
        public void Filter(Dictionary<string, List<WavePreViewDTO>> waveGrps)
        {
            if (waveGrps == null || waveGrps.Count() == 0)
            {
                return;
            }

            // 订单数量小于订单组波数量时移除该波次
            foreach (var key in waveGrps)
            {
                var orderIds = key.Value.Select(n => n.SHIPPING_ORDER_ID).ToList();
                var num = GetWaveOrderCount(orderIds);
                // Example: a group with 3 orders whose UDF value is "5" gives 3 < 5, so the group
                // is logged and removed.
                if (orderIds.Count() < num)
                {
                    LogEx.LogInfo($"波次单{key.Value.First().WAVE_ID}订单数量:{orderIds.Count()}小于订单组波数量{num}");
                    waveGrps.Remove(key.Key);
                }
            }
        }

        private int GetWaveOrderCount(List<string> orderIds)
        {
            // Takes the first non-empty SO_UDF2 value among the group's orders, with no ordering
            // applied. Convert.ToInt32 throws on a non-numeric value.
            var num = repo.GetByQuery<shipping_udf>(a => orderIds.Contains(a.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(a.SO_UDF2)).FirstOrDefault()?.SO_UDF2;
            if (!string.IsNullOrEmpty(num))
            {
                return Convert.ToInt32(num);
            }
            // The fallback equals the group's own count, so the comparison in Filter keeps the
            // group.
            return orderIds.Count();
        }
    }
}
