/*
 * Decides whether putting stock into a location would conflict with inventory of mutually
 * exclusive SKUs, using the owner and mutex SKU ids held by the base class, and caches a
 * true/false result per location id. InitPutawayMutex resets state, normalizes the requested mutex
 * types and can precompute results for given locations. IsPutawayLocMutex answers later queries
 * and computes any uncached location on demand. For each location, conditions are built from its
 * id, its row/column/level neighbours, its location group or its zone, plus the mutex SKU ids.
 * These conditions are tested first against virtual inventory from pending putaway tasks, then
 * against stored inventory.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.SkuMutex
{
    public class SkuPutawayMutexService : SkuMutexServiceBase
    {
        #region 上架互斥
        /// <summary>
        /// Null until InitPutawayMutex receives a non-null list; while null, HasMutex reports
        /// false.
        /// </summary>
        List<SkuPutawayMutexType> skuPutawayMutexTypes; //上架方式-保留默认上架方式
        /// <summary>
        /// Results keyed by location id; true means a mutex SKU matched under at least one active
        /// condition. ResetPutaway clears it and PutwayMutexLocs recreates it on next access.
        /// </summary>
        Dictionary<string,bool> putwayMutexLocs;//库位上架互斥结果集合
        /// <summary>
        /// Virtual inventory rows built from pending putaway tasks, checked before the database so
        /// that planned but unsaved putaways also make a location mutex.
        /// </summary>
        List<vinventory_std> temporaryInvs;//虚拟库存
        #region 属性
        /// <summary>
        /// With no type list there is nothing to check, so this returns false instead of the base
        /// value; a null or empty type string therefore makes IsPutawayLocMutex return false.
        /// </summary>
        protected override bool? HasMutex => skuPutawayMutexTypes != null ? base.HasMutex : false;

        public Dictionary<string, bool> PutwayMutexLocs
        {
            get
            {
                if (putwayMutexLocs == null) putwayMutexLocs = new Dictionary<string, bool>();
                return putwayMutexLocs;
            }
        } 
        #endregion
        public SkuPutawayMutexService(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// Parses comma-separated numeric codes, e.g. "1,3" becomes enum values 1 and 3; a
        /// non-numeric entry makes Convert.ToInt32 throw. Null or empty text goes to the null-list
        /// overload, which only resets state.
        /// </summary>
        public void InitPutawayMutex(string skuPutawayMutexType, params string[] locIds)
        {
            if (!string.IsNullOrEmpty(skuPutawayMutexType))
            {
                var singleMutexTypes = new List<SkuPutawayMutexType>();
                foreach (var mt in skuPutawayMutexType.Split(','))
                {
                    singleMutexTypes.Add((SkuPutawayMutexType)Convert.ToInt32(mt));
                }
                if (singleMutexTypes.Count > 0)
                {
                    InitPutawayMutex(singleMutexTypes, locIds);
                    return;
                }
            }
            // The cast makes the call bind to the list overload; a bare null would match both
            // overloads.
            InitPutawayMutex((List<SkuPutawayMutexType>)null, locIds);
        }

        /// <summary>
        /// 初始化上架互斥库位
        /// </summary>
        /// <param name="skuPutawayMutexTypes"></param>
        /// <param name="locIds"></param>
        public void InitPutawayMutex(List<SkuPutawayMutexType> skuPutawayMutexTypes, params string[] locIds)
        {
            // Resetting first keeps results, virtual inventory and base state from a previous call
            // from leaking in, even when the call ends with no types.
            ResetPutaway();
            if (skuPutawayMutexTypes == null)
            {
                return;
            }
            // MergeType edits the list in place, so the caller's list changes too.
            this.skuPutawayMutexTypes = MergeType(skuPutawayMutexTypes);

            //初始化当前sku的现有上架批次
            InitSkuMutexRuleDetails(SkuMutexType.Putaway);

            // Precomputation runs only when the base reports a mutex; otherwise the cache stays
            // empty and queries return false.
            if (HasMutex.Value)
                CalcPutawayLoc(locIds);//计算上架互斥库位
        }

        void ResetPutaway()
        {
            skuPutawayMutexTypes = null;
            putwayMutexLocs = null;
            temporaryInvs = null;
            Reset();
        }

        /// <summary>
        /// 合并类型【空货位】【相邻货位】【货位组】【存储区】【同SKU】
        /// </summary>
        /// <param name="skuPutawayMutexTypes"></param>
        /// <returns></returns>
        List<SkuPutawayMutexType> MergeType(List<SkuPutawayMutexType> skuPutawayMutexTypes)
        {
            // When Zone appears with any other type, only Zone is kept, e.g. [Loc, Zone, FreeLoc]
            // becomes [Zone].
            if (skuPutawayMutexTypes.Contains(SkuPutawayMutexType.Zone))
            {
                if (skuPutawayMutexTypes.Count > 1)
                {
                    skuPutawayMutexTypes.Clear();
                    skuPutawayMutexTypes.Add(SkuPutawayMutexType.Zone);
                }
            }
            else if (skuPutawayMutexTypes.Contains(SkuPutawayMutexType.LocGroup))
            {
                if (skuPutawayMutexTypes.Count > 1)
                {
                    // With LocGroup and other types, only Loc is dropped: [Loc, LocGroup,
                    // AdjacentLoc] becomes [LocGroup, AdjacentLoc]. Single-item lists pass
                    // unchanged.
                    skuPutawayMutexTypes.Remove(SkuPutawayMutexType.Loc);
                }
            }
            return skuPutawayMutexTypes;
        }

        /// <summary>
        /// 根据条件计算上架互斥库位
        /// </summary>
        /// <param name="locIds"></param>
        void CalcPutawayLoc( params string[] locIds)
        {
            if (locIds.Length == 0)
                return;
            //计算互斥库位
            locData.RegisterIds(locIds.ToList());
            foreach (var id in locIds)
            {
                // Skipping cached ids avoids recomputation and stops Dictionary.Add from throwing
                // on duplicate ids in locIds.
                if (PutwayMutexLocs.ContainsKey(id))
                    continue;
                locData.Register(id);
                var loc = locData.GetLocation();
                if(loc==null)
                {
                    // An unknown or deleted location aborts the call; results already added for
                    // earlier ids stay cached.
                    throw new BusinessException($"{C.R("LOC")}[{id}]不存在或已删除");
                }
                var invConditions = BuildInvConditions(id, loc);
                if (invConditions.Count == 0)
                {
                    // No usable condition means nothing can conflict, so the location is recorded
                    // as not mutex.
                    PutwayMutexLocs.Add(id, false);
                    continue;
                }
                if (temporaryInvs != null)
                {
                    // Virtual rows fill every field these conditions filter on (LOC, LOC_GROUP,
                    // ZONE_ID, SKU_OWNER_ID, SKU_ID), so the same QueryModel works in memory.
                    if (temporaryInvs.AsQueryable().Where(new QueryModel() { Items = invConditions }).Any())//在虚拟计划任务中查找是否有互斥，如果有则添加为互斥库位
                    {
                        PutwayMutexLocs.Add(id, true);
                        continue;
                    }
                }
                // Reached only when there is no virtual inventory or it has no match; Any asks the
                // stored inventory view whether a matching row exists.
                PutwayMutexLocs.Add(id, repo.GetQueryableByQuery<vinventory_std>().Where(new QueryModel() { Items = invConditions }).Any());
            }
        }

        /// <summary>
        /// Returns an empty list when no selected type yields a condition, e.g. only FreeLoc on a
        /// location whose ROW is not numeric.
        /// </summary>
        List<ConditionItem> BuildInvConditions(string locId, SCM.WMS7.Model.Models.location loc)
        {
            List<ConditionItem> conditionItems = new List<ConditionItem>();
            bool hasConditon = false;
            foreach (var type in skuPutawayMutexTypes)
            {
                switch (type)
                {
                    case SkuPutawayMutexType.Loc:
                        hasConditon = true;
                        conditionItems.Add(new ConditionItem() { Field = "LOC", Value = locId, OrGroup = $"Loc,{type.ToString()}" });
                        break;
                    case SkuPutawayMutexType.FreeLoc:
                    case SkuPutawayMutexType.AdjacentLoc:
                        int row = 0;
                        int col = 0;
                        // Both neighbour types need a positive level and integer row and column;
                        // if any of these is missing, the type adds no condition.
                        if (loc.LOC_LEVEL.HasValue && loc.LOC_LEVEL > 0
                            && !string.IsNullOrEmpty(loc.ROW) && int.TryParse(loc.ROW, out row)//获取行，列在两种类型都会用到
                            && !string.IsNullOrEmpty(loc.COLUMN) && int.TryParse(loc.COLUMN, out col))
                        {
                            List<string> locIds = null;
                            if (type == SkuPutawayMutexType.FreeLoc)
                            {
                                // FreeLoc looks sideways: row "3", column 5, level 2 finds
                                // locations in row "3" at level 2 with column text "4" or "6".
                                // Columns are compared as text, so only unpadded numbers like
                                // these match.
                                var cols = new string[] { (col - 1).ToString(), (col + 1).ToString() };
                                locIds = repo.GetQueryableByQuery<location>().Where(n => n.ROW == loc.ROW
                                && cols.Contains(n.COLUMN)
                                && n.LOC_LEVEL == loc.LOC_LEVEL).Select(n => n.LOC).ToList();
                            }
                            else
                            {
                                // AdjacentLoc looks vertically: same row and column, and level 2
                                // gives levels 1 and 3.
                                var levels = new decimal?[] { loc.LOC_LEVEL.Value - 1, loc.LOC_LEVEL.Value + 1 };
                                locIds = repo.GetQueryableByQuery<location>().Where(n => n.ROW == loc.ROW
                                && n.COLUMN == loc.COLUMN
                                && levels.Contains(n.LOC_LEVEL)).Select(n => n.LOC).ToList();
                            }

                            // When no neighbour exists, e.g. at the end of a row, the type adds
                            // nothing and leaves hasConditon unchanged.
                            if (locIds.Count != 0)
                            {
                                hasConditon = true;
                                conditionItems.Add(new ConditionItem() { Field = "LOC", Value = locIds, Method = QueryMethod.IN, OrGroup = $"Loc,{type.ToString()}" });
                            }
                        }
                        break;
                    case SkuPutawayMutexType.LocGroup:
                        hasConditon = true;
                        conditionItems.Add(new ConditionItem() { Field = "LOC_GROUP", Value = loc.LOC_GROUP, OrGroup = $"Loc,{type.ToString()}" });
                        break;
                    case SkuPutawayMutexType.Zone:
                        hasConditon = true;
                        conditionItems.Add(new ConditionItem() { Field = "ZONE_ID", Value = loc.ZONE_ID, OrGroup = $"Loc,{type.ToString()}" });
                        break;
                }
            }
            if (hasConditon)
            {
                // Owner and SKU filters are added only alongside a location condition, so a list
                // holding them alone is never returned.
                conditionItems.Add(new ConditionItem() { Field = "SKU_OWNER_ID", Value = ownerId });
                // The mutex SKU ids are split into IN lists of at most 1000 entries each. All of
                // them share one OrGroup, so they are OR'ed together.
                var batch = new BatchProcess<string>(MutexSkuIds, 1000);
                while (!batch.IsProcessEnd)
                {
                    conditionItems.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.IN, Value = batch.GetProcessData(), OrGroup = "Sku" });
                }
            }
            return conditionItems;
        }

        /// <summary>
        /// 当前库位是否有上架互斥
        /// </summary>
        /// <param name="locId"></param>
        /// <returns></returns>
        public bool IsPutawayLocMutex(string locId)
        {
            //HasMutex:没有互斥关系返回null，有互斥关系返回true/false
            if (!HasMutex.HasValue) throw new TypeInitializationException("未调用InitPutawayMutex初始化", null);
            // Initialized without a mutex, so no location can conflict.
            if (!HasMutex.Value) return false;
            if (!PutwayMutexLocs.ContainsKey(locId))
            {
                // Uncached ids are computed one at a time and then cached. Virtual inventory set
                // later therefore affects only locations first checked after it was set.
                CalcPutawayLoc(locId);
            }
            return PutwayMutexLocs[locId];
        }

        //在一些单据明细生成上架任务到上架任务明细表时,可以把虚拟的上架任务明细加入到虚拟库存.再通过此虚拟库存筛选互斥库位
        internal void SetTemporaryPutawayTasks(List<putaway_task_detail> putawayTasks)
        {
            // Null or empty input leaves any earlier virtual inventory in place.
            if (putawayTasks == null || putawayTasks.Count == 0) return;
            //初始化库存的类型字段
            var locIds = putawayTasks.Select(n => n.LOC).Distinct().ToList();
            locData.RegisterIds(locIds);
            // Replaces, rather than appends to, earlier virtual inventory, and must run after
            // InitPutawayMutex, which clears it. PUTAWAY_QTY.Value throws when a task has no
            // quantity. Each GetLocation follows a Register of the same task location, as in
            // CalcPutawayLoc.
            temporaryInvs = putawayTasks.Select(temp =>
            {
                locData.Register(temp.LOC);
                var loc = locData.GetLocation();
                return new vinventory_std()
                {
                    OWNER_ID = temp.OWNER_ID,
                    SKU_OWNER_ID = temp.SKU_OWNER_ID,
                    SKU_ID = temp.SKU_ID,
                    LOT = temp.LOT,
                    KEY_LOT = temp.KEY_LOT,
                    LOC = temp.LOC,
                    LPN_ID = temp.LPN_ID,
                    CASE_ID = temp.CASE_ID,
                    INV_QTY = temp.PUTAWAY_QTY.Value,
                    ZONE_ID = loc.ZONE_ID,
                    LOC_GROUP = loc.LOC_GROUP
                };
            }).ToList();
        } 
        #endregion
    }
}
