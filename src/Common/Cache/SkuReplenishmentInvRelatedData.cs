/*
 * Works out how much stock is available per storage location, optionally narrowed to one owner and
 * one SKU, and adds the quantities of replenishment tasks that are still open and heading to those
 * locations. Init stores the owner and SKU filter, and Reset is called whenever that filter
 * changes. The public query methods first resolve location ids by usage, by group or as a single
 * location. They then read grouped inventory and open replenishments through the repository and
 * merge the two per location.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;
using System;

namespace SCM.WMS7.Service.Common.Cache
{
    public class SkuReplenishmentInvRelatedData : ISkuReplenishmentInvRelatedData
    {

        protected CrudRepositoryBase repo;

        /// <summary>
        /// An empty or null ownerId or skuId means that field is not filtered, in both the
        /// inventory query and the replenishment query.
        /// </summary>
        protected string ownerId;
        protected string skuId;

        /// <summary>
        /// When true, only replenishments with mode "STD" are counted as incoming quantity.
        /// </summary>
        protected bool isFilterStdReplenishment;//是否过虑哪些补货

        public SkuReplenishmentInvRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 初始化要监控的库存
        /// </summary>
        /// <param name="ownerId">如果传空则为所有货主</param>
        /// <param name="skuId">如果传空则为所有sku</param>
        public void Init(string ownerId, string skuId)
        {
            // The filter is kept only when both ids are non-empty and equal to the current ones,
            // so calling Init(null, null) twice calls Reset twice.
            if (IsNoChangeSku(ownerId, skuId))
            {
                return;
            }
            this.ownerId = ownerId;
            this.skuId = skuId;
            Reset();
        }

        private bool IsNoChangeSku(string ownerId, string skuId)
        {
            return !string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(skuId)
                && this.ownerId == ownerId && this.skuId == skuId;
        }

        /// <summary>
        /// Hook called after the owner or SKU filter changes; it does nothing here.
        /// </summary>
        protected virtual void Reset()
        {

        }
        public virtual decimal GetLocInv(string loc)
        {
            // A location with no inventory rows of positive quantity is absent from the result, so
            // TryGetValue leaves qty at 0.
            var locInvs = GetLocInvs(new[] { loc });
            decimal qty;
            locInvs.TryGetValue(loc, out qty);

            // REP_TASK_QTY is nullable, so a location whose task quantities are all null counts as
            // 0 incoming.
            var reps = GetUnComfirmReplenishments(loc).GroupBy(n => n.TO_LOC).ToDictionary(n => n.Key, n => n.Sum(m => m.REP_TASK_QTY) ?? 0);
            qty = PlusRepQty(qty, loc, reps);

            return qty;
        }

        protected decimal PlusRepQty(decimal qty, string loc, Dictionary<string, decimal> reps)
        {
            if (reps.ContainsKey(loc))
            {
                qty += reps[loc];
            }
            return qty;
        }

        /// <summary>
        /// Merges two location maps into a new one. For example, {A:10} and {A:5, B:3} give {A:15,
        /// B:3}.
        /// </summary>
        protected Dictionary<string, decimal> PlusRepQty(Dictionary<string, decimal> locInvs, Dictionary<string, decimal> reps)
        {
            Dictionary<string, decimal> invs = new Dictionary<string, decimal>();
            foreach (var inv in locInvs)
			{
                invs.Add(inv.Key, inv.Value);
                if (reps.ContainsKey(inv.Key))
                {
                    invs[inv.Key] += reps[inv.Key];
                }
            }
            // Locations that only have incoming replenishment, with no current stock, are still
            // included.
            foreach (var invLoc in reps.Keys.Except(invs.Keys))
            {
                invs.Add(invLoc, reps[invLoc]);
            }
            return invs;
        }

        public virtual Dictionary<string, decimal> GetLocInvs(string locUsage)
        {
            var locIds = GetLocIds(locUsage);

            // Loads every open replenishment for the owner/SKU filter first, then keeps only those
            // targeting the resolved locations in memory.
            var reps = GetUnComfirmReplenishments().Where(n => locIds.Contains(n.TO_LOC)).GroupBy(n => n.TO_LOC).ToDictionary(n => n.Key,
              n => n.Sum(m => m.REP_TASK_QTY) ?? 0);

            var locInvs = GetLocInvs(locIds.ToArray());
            return PlusRepQty(locInvs, reps);
        }

        public virtual Dictionary<string, decimal> GetLocInvsByLocGroup(string locGroup)
        {
            var locIds = GetLocIdsByLocGroup(locGroup);

            var reps = GetUnComfirmReplenishments().Where(n => locIds.Contains(n.TO_LOC)).GroupBy(n => n.TO_LOC).ToDictionary(n => n.Key,
              n => n.Sum(m => m.REP_TASK_QTY) ?? 0);

            var locInvs = GetLocInvs(locIds.ToArray());
            return PlusRepQty(locInvs, reps);
        }

        protected List<string> GetLocIds(string locUsage)
        {
            // Only active locations are included.
            return repo.GetQueryableByQuery<location>(n => n.LOC_USAGE_SC == locUsage && n.IS_ACTIVE == "Y")
                .Select(n => n.LOC).ToList();
        }

        protected List<string> GetLocIdsByLocGroup(string locGroup)
        {
            return repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup && n.IS_ACTIVE == "Y")
               .Select(n => n.LOC).ToList();
        }

        protected List<replenishment> GetUnComfirmReplenishments(string loc = null)
        {
            // These four statuses count as unconfirmed; they are compared by their enum names
            // against the stored status code.
            var repUncompletedStatus = new[] { ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Assign.ToString(), ReplenishmentStatus.Get.ToString() };
            var query = repo.GetQueryableByQuery<replenishment>(n => repUncompletedStatus.Contains(n.REPLENISHMENT_STATUS_SC));

            if (!string.IsNullOrEmpty(ownerId))
            {
                query = query.Where(n => n.OWNER_ID == ownerId);
            }
            if (!string.IsNullOrEmpty(skuId))
            {
                query = query.Where(n => n.SKU_ID == skuId);
            }
            if (!string.IsNullOrEmpty(loc))
            {
                query = query.Where(n => n.TO_LOC == loc);
            }
            if (isFilterStdReplenishment)
            {
                query = query.Where(n => n.REPLENISHMENT_MODE == "STD");
            }

            return query.ToList();
        }

        /// <summary>
        /// 取得库存
        /// </summary>
        /// <param name="locIds">库位id列表</param>
        private Dictionary<string, decimal> GetLocInvs(params string[] locIds)
        {
            // An empty id list returns an empty map without querying.
            if(locIds.Length ==0)
            {
                return new Dictionary<string, decimal>();
            }
            // Only inventory rows with positive INV_QTY are summed per location.
            var invs = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => (string.IsNullOrEmpty(ownerId) || n.OWNER_ID == ownerId)
            && (string.IsNullOrEmpty(skuId) || n.SKU_ID == skuId) && locIds.Contains(n.LOC)
            && n.INV_QTY > 0).GroupBy(n => n.LOC).Select(n => new
            {
                LOC = n.Key,
                INV_QTY = n.Sum(m => m.INV_QTY),
                ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY),
                PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                PUTAWAY_QTY = n.Sum(m => m.PUTAWAY_QTY),
                HOLD_QTY = n.Sum(m => m.HOLD_QTY),
                TAKEUP_QTY = n.Sum(m => m.TAKEUP_QTY)
            }).ToList().ToDictionary(n => n.LOC, inv =>
            {
                // Available = INV - ALLOCATED - PICKED - PUTAWAY (null counts as 0) - HOLD -
                // TAKEUP. For example, 100 - 20 - 10 - 0 - 5 - 5 = 60.
                var availableInv = inv.INV_QTY - inv.ALLOCATED_QTY - inv.PICKED_QTY;
                var availableInv2 = availableInv - (inv.PUTAWAY_QTY ?? 0);

                var availableInv3 = availableInv2 - inv.HOLD_QTY;

                var availableInv4 = availableInv3 - inv.TAKEUP_QTY;
                return availableInv4;
            });

            return invs;
        }
    }
}
