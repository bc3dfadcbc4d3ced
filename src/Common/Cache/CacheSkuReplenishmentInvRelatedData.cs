/*
 * Caches, for one owner, each SKU's available inventory per location, per location usage and per
 * location group, so the base class's replenishment lookups can read it from memory. Fill loads
 * this in bulk for a batch of SKU replenishment settings. It skips entries already cached for the
 * same owner and passes pending unconfirmed replenishment quantities to the inherited PlusRepQty.
 * Reset points current at the cached entry for the inherited skuId, and the overridden lookup
 * methods answer from current or fall back to the base query and store the result. The cache is
 * dropped when the owner changes, or on every Fill while the setting switch is on.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheSkuReplenishmentInvRelatedData : SkuReplenishmentInvRelatedData, ISkuReplenishmentFillData
    {
        public CacheSkuReplenishmentInvRelatedData(CrudRepositoryBase repo, CacheSysSetting sysSetting) : base(repo)
        {
            this.sysSetting = sysSetting;
        }

        //货主ID
        private string currOwnerId;
        //物料库存信息
        private Dictionary<string, SkuLocInv> skuLocInvs;
        /// <summary>
        /// Lazily recreates an empty dictionary, so nulling skuLocInvs (as Fill and Reset do)
        /// clears the cache without callers ever seeing null.
        /// </summary>
        private Dictionary<string, SkuLocInv> SkuLocInvs
        {
            get
            {
                if (skuLocInvs == null)
                {
                    skuLocInvs = new Dictionary<string, SkuLocInv>();
                }
                return skuLocInvs;
            }
        }
        //当前缓存数据
        private SkuLocInv current = null;
        //系统设置
        private CacheSysSetting sysSetting;

        /// <summary>
        /// Also true on the very first Fill, because currOwnerId is still null then.
        /// </summary>
        private bool IsChangeOwner(string ownerId)
        {
            return string.IsNullOrEmpty(currOwnerId) || currOwnerId != ownerId;
        }
        /// <summary>
        /// Only sets the inherited flag; nothing in this class reads it directly.
        /// </summary>
        public void SetIsFilterStdReplenishment(bool isFilterStdReplenishment) {
            this.isFilterStdReplenishment = isFilterStdReplenishment;
        }
        /// <summary>
        /// Order matters: decide whether to clear or filter, return early if nothing is left, then
        /// swap in the owner, fill per target type and restore the owner.
        /// </summary>
        public void Fill(string ownerId, List<sku_replenishment> skuReps)
        {
            // While this switch is on, the cache is rebuilt on every call, and all groups,
            // full-pallet ones included, go through FillByLocUsage.
            var isOnlyGetQuantityOnPiece = sysSetting.IsSettingSwitchOn("SYS-QUARETOR-10003");

            // 货主（客户）发生改变时，清空缓存
            if (IsChangeOwner(ownerId) || isOnlyGetQuantityOnPiece)
            {
                // Recording the owner here makes the next Fill for the same owner take the
                // filtering branch instead of clearing again.
                currOwnerId = ownerId;
                skuLocInvs = null;
            }
            else if(skuLocInvs != null)
            {
                //非首次，过滤掉已缓存的物料
                skuReps = Filter(skuReps);
            }

            // 若已全部缓存，则跳过
            if (skuReps.Count == 0)
            {
                // Returning here leaves the inherited ownerId untouched, since the swap below has
                // not happened yet.
                return;
            }

            // The inherited ownerId is what GetLocInvs and the base helpers filter on, so it
            // temporarily becomes the owner being filled and is put back at the end.
            var opOwnerId = this.ownerId;
            this.ownerId = ownerId;

            // A setting with an empty TO_LOC_TYPE is treated as full pallet.
            var skuRepsGroup = skuReps.GroupBy(
                n => string.IsNullOrEmpty(n.TO_LOC_TYPE) ? SkuReplenishmentToLocType.FullPallet.OrdinalCode() : n.TO_LOC_TYPE);

            // Unconfirmed replenishments are read once per Fill and keyed by target location
            // (TO_LOC), then shared by every fill method below.
            var reps = GetUnComfirmReplenishments().GroupBy(n => n.TO_LOC).ToDictionary(n => n.Key, n => n.ToList());
            //货位补货数缓存
            foreach (var repGroup in skuRepsGroup)
            {
                // A full-pallet setting carrying both LOC and LOC_GROUP lands in both lists and is
                // cached under both keys.
                if (!isOnlyGetQuantityOnPiece && repGroup.Key == SkuReplenishmentToLocType.FullPallet.OrdinalCode())
                {
                    //整托按货位
                    FillByLoc(repGroup.Where(n => !string.IsNullOrEmpty(n.LOC)).ToList(), reps);
                    //整拖按货位组
                    FillByLocGroup(repGroup.Where(n => !string.IsNullOrEmpty(n.LOC_GROUP)).ToList(), reps);
                }
                else
                {
                    //拣货按货位类型
                    FillByLocUsage(repGroup.ToList(), reps);
                }
            }

            this.ownerId = opOwnerId;
        }

        /// <summary>
        /// Drops settings whose SKU already has a cached entry for the key the setting would be
        /// filled under: its usage for Pick, else its LOC, else its LOC_GROUP. A setting with both
        /// LOC and LOC_GROUP is judged by LOC only.
        /// </summary>
        private List<sku_replenishment> Filter(List<sku_replenishment> skuReps)
        {
            var removes = new List<sku_replenishment>();

            foreach (var skuRep in skuReps)
            {
                if (SkuLocInvs.ContainsKey(skuRep.SKU_ID))
                {
                    var skuLocInv = SkuLocInvs[skuRep.SKU_ID];
                    if (skuRep.TO_LOC_TYPE == SkuReplenishmentToLocType.Pick.OrdinalCode())
                    {
                        if (skuLocInv.LocUsageLocInvs.ContainsKey(skuRep.TO_LOC_USAGE))
                        {
                            removes.Add(skuRep);
                        }
                    }
                    else if (!string.IsNullOrEmpty(skuRep.LOC))
                    {
                        if (skuLocInv.LocInvs.ContainsKey(skuRep.LOC))
                        {
                            removes.Add(skuRep);
                        }
                    }
                    else if (!string.IsNullOrEmpty(skuRep.LOC_GROUP))
                    {
                        if (skuLocInv.LocGroupLocInvs.ContainsKey(skuRep.LOC_GROUP))
                        {
                            removes.Add(skuRep);
                        }
                    }
                }
            }

            if (removes.Count > 0)
            {
                // Except yields distinct elements, so repeated settings in the input also collapse
                // here under the element type's equality.
                return skuReps.Except(removes).ToList();
            }

            return skuReps;
        }

        /// <summary>
        /// Fills the per-location cache with one inventory query for all SKUs and locations in the
        /// list. A SKU with no stock row at that location is cached as zero before pending
        /// replenishment is applied.
        /// </summary>
        private void FillByLoc(List<sku_replenishment> skuReps, Dictionary<string, List<replenishment>> reps)
        {
            var locIds = skuReps.Select(n => n.LOC).ToList();
            var skuIds = skuReps.Select(n => n.SKU_ID).ToList();
            var locInvs = GetLocInvs(skuIds, locIds);

            foreach (var skuRep in skuReps)
            {
                if (!SkuLocInvs.ContainsKey(skuRep.SKU_ID))
                {
                    SkuLocInvs.Add(skuRep.SKU_ID, new SkuLocInv
                    {
                        LocInvs = new Dictionary<string, decimal>(),
                        LocUsageLocInvs = new Dictionary<string, LocUsageLocInv>(),
                        LocGroupLocInvs = new Dictionary<string, LocGroupLocInv>()
                    });
                }

                var locInvQty = (decimal)0;
                var locRepQty = (decimal)0;
                if (locInvs.ContainsKey(skuRep.SKU_ID))
                {
                    var locInv = locInvs[skuRep.SKU_ID];
                    if (locInv.ContainsKey(skuRep.LOC))
                    {
                        locRepQty = locInv[skuRep.LOC];
                    }
                }

                // For each location, sums REP_TASK_QTY of this SKU's pending tasks, with null
                // counted as 0. For example, stock 40 at L1 and tasks of 10 and 5 into L1 pass 40,
                // L1 and a map holding L1 = 15.
                locInvQty = PlusRepQty(locRepQty, skuRep.LOC, reps.ToDictionary(n => n.Key, n => n.Value.Where(m => m.SKU_ID == skuRep.SKU_ID).Sum(m => m.REP_TASK_QTY).GetValueOrDefault()));

                // Add throws if this SKU and location are already cached, so the list must not
                // repeat a SKU and location pair.
                SkuLocInvs[skuRep.SKU_ID].LocInvs.Add(skuRep.LOC, locInvQty);
            }
        }

        /// <summary>
        /// Runs one location lookup and one inventory query per location usage. It caches, per SKU,
        /// a location-to-quantity map covering that usage's locations.
        /// </summary>
        private void FillByLocUsage(List<sku_replenishment> skuReps, Dictionary<string, List<replenishment>> reps)
        {
            var locUsageSkuRep = skuReps.GroupBy(n => n.TO_LOC_USAGE);

            foreach (var skuRep in locUsageSkuRep)
            {
                var locUsage = skuRep.Key;
                var locIds = GetLocIds(locUsage);
                var skuIds = skuRep.Select(n => n.SKU_ID).ToList();
                var locInvs = GetLocInvs(skuIds, locIds);

                foreach (var item in skuRep)
                {
                    if (!SkuLocInvs.ContainsKey(item.SKU_ID))
                    {
                        SkuLocInvs.Add(item.SKU_ID, 
                            new SkuLocInv { 
                                LocInvs = new Dictionary<string, decimal>(),
                                LocUsageLocInvs = new Dictionary<string, LocUsageLocInv>(),
                                LocGroupLocInvs = new Dictionary<string, LocGroupLocInv>()
                            });
                    }

                    Dictionary<string, decimal> locUsageLocInvs = null;
                    // GetLocInvs only returns rows with positive stock. A SKU with no such row at
                    // these locations gets an empty map, and its pending replenishments are not
                    // added.
                    if (!locInvs.ContainsKey(item.SKU_ID))
                    {
                        locUsageLocInvs = new Dictionary<string, decimal>();
                    }
                    else
                    {
                        var repsFilterLoc = reps;
                        // Pending tasks are narrowed to this usage's locations only when some
                        // target location falls outside it; otherwise the shared dictionary is
                        // used as is.
                        if (reps.Any(n => !locIds.Contains(n.Key)))
                        {
                            repsFilterLoc = reps.Where(n => locIds.Contains(n.Key)).ToDictionary(n => n.Key, n => n.Value);
                        }
                        locUsageLocInvs = PlusRepQty(locInvs[item.SKU_ID], repsFilterLoc.ToDictionary(n => n.Key, n => n.Value.Where(m => m.SKU_ID == item.SKU_ID).Sum(m => m.REP_TASK_QTY).GetValueOrDefault()));
                    }

                    // A repeated SKU and usage pair replaces the entry already cached.
                    SkuLocInvs[item.SKU_ID].LocUsageLocInvs[locUsage] = new LocUsageLocInv { LocUsageLocInvs = locUsageLocInvs };
                }
            }
        }

        /// <summary>
        /// Same steps as FillByLocUsage, but the location set comes from the location group.
        /// </summary>
        private void FillByLocGroup(List<sku_replenishment> skuReps, Dictionary<string, List<replenishment>> reps)
        {
            var locGroupSkuRep = skuReps.GroupBy(n => n.LOC_GROUP);

            foreach (var skuRep in locGroupSkuRep)
            {
                var locGroup = skuRep.Key;
                var locIds = GetLocIdsByLocGroup(locGroup);
                var skuIds = skuRep.Select(n => n.SKU_ID).ToList();
                var locInvs = GetLocInvs(skuIds, locIds);

                foreach (var item in skuRep)
                {
                    if (!SkuLocInvs.ContainsKey(item.SKU_ID))
                    {
                        SkuLocInvs.Add(item.SKU_ID,
                            new SkuLocInv
                            {
                                LocInvs = new Dictionary<string, decimal>(),
                                LocUsageLocInvs = new Dictionary<string, LocUsageLocInv>(),
                                LocGroupLocInvs = new Dictionary<string, LocGroupLocInv>()
                            });
                    }

                    Dictionary<string, decimal> locGroupLocInvs = null;
                    if (!locInvs.ContainsKey(item.SKU_ID))
                    {
                        locGroupLocInvs = new Dictionary<string, decimal>();
                    }
                    else
                    {
                        var repsFilterLoc = reps;
                        if (reps.Any(n => !locIds.Contains(n.Key)))
                        {
                            repsFilterLoc = reps.Where(n => locIds.Contains(n.Key)).ToDictionary(n => n.Key, n => n.Value);
                        }
                        locGroupLocInvs = PlusRepQty(locInvs[item.SKU_ID], repsFilterLoc.ToDictionary(n => n.Key, n => n.Value.Where(m => m.SKU_ID == item.SKU_ID).Sum(m => m.REP_TASK_QTY).GetValueOrDefault()));
                    }

                    // A repeated SKU and location group pair replaces the entry already cached.
                    SkuLocInvs[item.SKU_ID].LocGroupLocInvs[locGroup] = new LocGroupLocInv { LocGroupLocInvs = locGroupLocInvs };
                }
            }
        }

        /// <summary>
        /// Returns SKU, then location, then available quantity for the inherited ownerId. Empty SKU
        /// or location lists return an empty map without querying.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> GetLocInvs(List<string> skuIds, List<string> locIds)
        {
            if (skuIds.Count == 0 || locIds.Count == 0) { return new Dictionary<string, Dictionary<string, decimal>>(); }

            // Only rows with positive stock count, so a location whose stock is all zero is absent
            // from the result rather than present as 0.
            var skuLocInvs = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID) 
                && locIds.Contains(n.LOC) && n.INV_QTY > 0);

            var locInvs = skuLocInvs.GroupBy(n => new { n.SKU_ID, n.LOC });
            var queryData = from n in locInvs
                            select new
                            {
                                n.Key.SKU_ID,
                                n.Key.LOC,
                                INV_QTY = n.Sum(m => m.INV_QTY),//库存
                                ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY),//分配
                                PICKED_QTY = n.Sum(m => m.PICKED_QTY),//拣货
                                PUTAWAY_QTY = n.Sum(m => m.PUTAWAY_QTY),//收货
                                HOLD_QTY = n.Sum(m => m.HOLD_QTY),//冻结数
                                TAKEUP_QTY = n.Sum(m => m.TAKEUP_QTY),//呆滞数
                            };

            // Grouping and summing run before ToList, and the subtraction after it. For example,
            // stock 100, allocated 20, picked 5, putaway null, hold 10 and takeup 0 give 65. No
            // lower bound is applied, so the figure can go below zero.
            return queryData.ToList().GroupBy(n => n.SKU_ID).ToDictionary(m => m.Key, m => m.ToDictionary(k => k.LOC, 
                //实时库存 = 当前库存 - 分配 - 拣货 - 收货暂存 - 冻结数 - 呆滞
                k => k.INV_QTY - k.ALLOCATED_QTY - k.PICKED_QTY - k.PUTAWAY_QTY.GetValueOrDefault() - k.HOLD_QTY - k.TAKEUP_QTY));
        }

        /// <summary>
        /// Needs Reset to have set current. A miss is fetched from the base and stored in current,
        /// which persists across calls only when current is the entry held in SkuLocInvs.
        /// </summary>
        public override decimal GetLocInv(string loc) {
            if (!current.LocInvs.ContainsKey(loc))
            {
                var locInv = base.GetLocInv(loc);
                current.LocInvs.Add(loc, locInv);
            }
            return current.LocInvs[loc];
        }

        /// <summary>
        /// Same miss-then-store pattern as GetLocInv, keyed by location usage.
        /// </summary>
        public override Dictionary<string, decimal> GetLocInvs(string locUsage) {
            if (!current.LocUsageLocInvs.ContainsKey(locUsage))
            {
                var locUsageLocInvs = base.GetLocInvs(locUsage);
                current.LocUsageLocInvs.Add(locUsage, new LocUsageLocInv { LocUsageLocInvs = locUsageLocInvs });
            }
            return current.LocUsageLocInvs[locUsage].LocUsageLocInvs;
        }

        /// <summary>
        /// Same pattern again, keyed by location group.
        /// </summary>
        public override Dictionary<string, decimal> GetLocInvsByLocGroup(string locGroup) {
            if (!current.LocGroupLocInvs.ContainsKey(locGroup))
            {
                var locGroupLocInvs = base.GetLocInvsByLocGroup(locGroup);
                current.LocGroupLocInvs.Add(locGroup, new LocGroupLocInv { LocGroupLocInvs = locGroupLocInvs });
            }
            return current.LocGroupLocInvs[locGroup].LocGroupLocInvs;
        }

        /// <summary>
        /// base.Reset runs first, and the inherited ownerId and skuId read below are then used as
        /// it leaves them.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();

            // Clears the cache when the inherited owner differs from the one last filled.
            // currOwnerId is not updated here, so the next Fill still sees that earlier owner.
            if (ownerId != currOwnerId)
            {
                skuLocInvs = null;
            }

            if (SkuLocInvs.ContainsKey(skuId))
            {
                current = SkuLocInvs[skuId];
            }
            else
            {
                current = null;
            }

            // An uncached SKU gets a fresh entry that is not added to SkuLocInvs, so lookups
            // stored in it last only until the next Reset.
            if (current == null)
            {
                current = new SkuLocInv { 
                    LocInvs = new Dictionary<string,decimal>(),
                    LocUsageLocInvs = new Dictionary<string,LocUsageLocInv>(),
                    LocGroupLocInvs = new Dictionary<string, LocGroupLocInv>()
                };
            }
        }

        /// <summary>
        /// Per-SKU cache: LocInvs maps location to quantity, and the other two map a usage or group
        /// key to that key's location-to-quantity map.
        /// </summary>
        private class SkuLocInv {
            public Dictionary<string, decimal> LocInvs { get; set; }
            public Dictionary<string, LocUsageLocInv> LocUsageLocInvs { get; set; }
            public Dictionary<string, LocGroupLocInv> LocGroupLocInvs { get; set; }
        }

        private class LocUsageLocInv
        {
            public Dictionary<string, decimal> LocUsageLocInvs { get; set; }
        }

        private class LocGroupLocInv
        {
            public Dictionary<string, decimal> LocGroupLocInvs { get; set; }
        }
    }
}
