/*
 * Sets each detail's PICK_AREA when the template turns on LPN splitting. Details are grouped by
 * TO_LPN_ID, and the distinct location usages of the group's locations are collected in first-seen
 * order. The joined list is written onto every detail in that container, so all lines on one LPN
 * carry the same value.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    ///     发运标准化计算
    ///     LPN_ID容器拣货库区装饰器
    /// </summary>
    public class ShippingStockupCalculateToLpnPickAreaDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculateToLpnPickAreaDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        ///     验证
        /// </summary>
        private bool IsValid => Template.IS_LPN_SPLIT == "Y";

        /// <summary>  
        /// 重写
        /// </summary>
        protected override List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            if (!IsValid)
            {
                return details;
            }
            var containerDetails = details.GroupBy(n => n.TO_LPN_ID).ToList();
            foreach (var containerDetail in containerDetails)
            {
                var locs = containerDetail.Select(n => n.LOC).Distinct().ToList();
                var pickAreas = new List<string>();
                // Each location is registered before GetLocation is called, so the lookup reads
                // the location just registered. A location that is not found adds nothing.
                // Example: locations with usages X, Y and X give "X,Y".
                foreach (var loc in locs)
                {
                    LocData.Register(loc);
                    var location = LocData.GetLocation();
                    if (location != null && !pickAreas.Contains(location.LOC_USAGE_SC))
                    {
                        pickAreas.Add(location.LOC_USAGE_SC);
                    }
                }
                var pickAreaStr = string.Join(",", pickAreas);
                // Every detail sharing the TO_LPN_ID gets the same string, including details whose
                // own location contributed nothing.
                foreach (var stockupDetail in containerDetail)
                {
                    stockupDetail.PICK_AREA = pickAreaStr;
                }
            }
            return details;
        }
    }
}
