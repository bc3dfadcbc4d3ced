/*
 * Reorders inventory by LPN so that LPNs filled at or above the configured utilization rate come
 * first, under-filled ones come next, and rows whose LPN_ID is blank by GetRealString come last.
 * Rows are grouped by LPN_ID and each group gets a rank; because OrderBy is stable, groups of
 * equal rank keep their first-appearance order. A group's rate is its total available quantity
 * divided by a full pallet's capacity, which comes from the one pack the group shares.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    /// <summary>
    /// lpn利用率排序策略
    /// 操作流程其实是：得到所有小于利用率的lpn，放到后面；大于的，放到前面
    /// 设计目的：有些时候，出库计划时，需要出满某个lpn的所有数量。所以此排序策略，需要使用原始库存（非汇总后的库存）
    /// </summary>
    public class LpnUtilizationRateSortStrategy : SortStrategyChain
    {
        private decimal utilizationRate;
        private ISkuPackService skuPackService;

        public LpnUtilizationRateSortStrategy(ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }
        public void Init(decimal utilizationRate)
        {
            this.utilizationRate = utilizationRate;
        }

        protected override List<vinventory> ProcessSort(List<vinventory> invs)
        {
            // The rank is 0 for full or unmeasurable LPNs, 1 for under-filled ones and
            // int.MaxValue for a blank LPN.
            return invs.GroupBy(x => x.LPN_ID).OrderBy(n => (string.IsNullOrEmpty(n.Key.GetRealString()) ? int.MaxValue : (this.IsBelowLpnUtilizationRate(n) ? 1 : 0))).SelectMany(n=>n).ToList();
        }

        private bool IsBelowLpnUtilizationRate(IGrouping<string, vinventory> n)
        {
            // A configured rate of zero or below turns the check off, so every LPN ranks as full.
            if(this.utilizationRate <= 0)
            {
                return false;
            }
            //第一步：计算当前lpn实际使用率
            var lpnUtilizationRate = this.GetLpnUtilizationRate(n);
            // A rate of 0 comes from an unknown pack, an unknown capacity or no available
            // quantity, and leaves the LPN ranked as full.
            if(lpnUtilizationRate == 0)
            {
                return false;
            }
            return lpnUtilizationRate < this.utilizationRate;
        }

        private decimal GetLpnUtilizationRate(IGrouping<string, vinventory> n)
        {
            //正常情况下开启lpn利用率，同一组的SKU_ID都是一样的。
            var sku = n.First();
            var packIds = n.Select(m=>m.PACK_ID).Distinct().ToArray();
            //如果不能确认pack，就无法进行计算，此Lpn维度不参与
            if(packIds.Length > 1)
            {
                return 0;
            }
            this.skuPackService.Init(packIds[0]);
            if(this.skuPackService.CasePack == null 
                || this.skuPackService.LpnPack == null
                ||(this.skuPackService.LpnPack.PALLET_TI == 0 || this.skuPackService.LpnPack.PALLET_HI == 0))
            {
                return 0;
            }
            var usedQty = n.Sum(m => m.AVAILABLE_QTY).GetValueOrDefault();
            // Example: case PACK_QTY 10, PALLET_TI 4 and PALLET_HI 5 give 200; 150 available gives
            // 0.75, which is below a rate of 0.8.
            var packQty = this.skuPackService.CasePack.PACK_QTY.Value * this.skuPackService.LpnPack.PALLET_TI.Value * this.skuPackService.LpnPack.PALLET_HI.Value;
            var utilizationRate = usedQty / packQty;
            return utilizationRate;
        }
    }
}
