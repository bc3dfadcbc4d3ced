/*
 * Orders candidate LPNs for allocation. Pallets of the preferred SKU groups come first, then the
 * oldest stock, then locations by their numeric logical pick order. Sort first picks a group
 * ranking from the oldest inventory at each location, then ranks every LPN. It reads inventories
 * through the processor supplied by Init, so Init must be called before Sort.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.Allocate;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Allocate.TransferOrder.AllocateLpnInv
{
    public class AllocateLpnSort : IAllocateLpnSort
    {
        private CacheOwnerInfo ownerInfo;
        private CacheLocationData locInfo;
        private AllocateLpnInvProcessor allocationLpnInvProcessor;
        /// <summary>
        /// Rank per SKU group, rebuilt on every Sort; groups absent from it sort last.
        /// </summary>
        private Dictionary<string, int> skuGroupSort;

        public AllocateLpnSort(CacheOwnerInfo ownerInfo, CacheLocationData locInfo)
        {
            this.ownerInfo = ownerInfo;
            this.locInfo = locInfo;
        }

        public void Init(AllocateLpnInvProcessor allocationLpnInvProcessor)
        {
            this.allocationLpnInvProcessor = allocationLpnInvProcessor;
        }

        private void CheckSetSkuGroupSort(List<AllocateLpnInvInfo> lpnInvs)
        {
            var lpnInvLocs = lpnInvs.GroupBy(g => g.Loc);
            // For each location, the oldest inventory by RECEIPT_DATE across its LPNs decides the
            // group. If any location yields A, the A ranking is used even when other locations
            // yield B.
            if (lpnInvLocs.Any(g => ownerInfo.GetSkuRule(g.SelectMany(s => allocationLpnInvProcessor.GetVinventories(s)).OrderBy(o => o.RECEIPT_DATE).First().OWNER_ID, 
                g.SelectMany(s => allocationLpnInvProcessor.GetVinventories(s)).OrderBy(o => o.RECEIPT_DATE).First().SKU_ID).SKU_GROUP1 == "A"))
            {
                skuGroupSort = new Dictionary<string, int> { { "A", 0 }, { "C", 1 }, { "D", 2 }, { "E", 3 } };
            }
            else if (lpnInvLocs.Any(g => ownerInfo.GetSkuRule(g.SelectMany(s => allocationLpnInvProcessor.GetVinventories(s)).OrderBy(o => o.RECEIPT_DATE).First().OWNER_ID,
               g.SelectMany(s => allocationLpnInvProcessor.GetVinventories(s)).OrderBy(o => o.RECEIPT_DATE).First().SKU_ID).SKU_GROUP1 == "B"))
            {
                // B mode places D ahead of C, unlike A mode.
                skuGroupSort = new Dictionary<string, int> { { "B", 0 }, { "D", 1 }, { "C", 2 }, { "E", 3 } };
            }
            else
            {
                skuGroupSort = new Dictionary<string, int> { { "C", 0 }, { "D", 1 }, { "E", 2 } };
            }
        }

        public List<AllocateLpnInvInfo> Sort(List<AllocateLpnInvInfo> lpnInvs)
        {
            CheckSetSkuGroupSort(lpnInvs);
            // Sort keys in order: group rank, earliest receipt date, numeric logical location,
            // location code, number of LPNs the processor holds for that location (fewer first),
            // then LPN id.
            return lpnInvs.OrderBy(n =>
            {
                var inv = allocationLpnInvProcessor.GetVinventories(n).OrderBy(o => o.RECEIPT_DATE).First();
                string group1 = ownerInfo.GetSkuRule(inv.OWNER_ID, inv.SKU_ID).SKU_GROUP1;
                // Example in A mode: an A LPN ranks 0 and an E LPN ranks 3, while a B or ungrouped
                // LPN gets int.MaxValue and comes after both.
                if (group1 == null || !skuGroupSort.ContainsKey(group1))
                    return int.MaxValue;
                else
                    return skuGroupSort[group1];
            }).ThenBy(n => allocationLpnInvProcessor.GetVinventories(n).Min(a => a.RECEIPT_DATE)).ThenBy(n => {
                // Register runs before GetLocation reads PK_LOGICAL_LOC. An empty or non-numeric
                // value ranks last.
                locInfo.Register(n.Loc);
                int tmp = 0;
                return string.IsNullOrEmpty(locInfo.GetLocation()?.PK_LOGICAL_LOC)  || !int.TryParse(locInfo.GetLocation().PK_LOGICAL_LOC, out tmp) ? int.MaxValue : tmp;
            }).ThenBy(n => n.Loc).ThenBy(n => allocationLpnInvProcessor.GetLpnInv(n.Loc).Count).ThenBy(n=>n.LpnId).ToList();
        }
    }
}
