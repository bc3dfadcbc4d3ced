/*
 * Suggests empty storage locations for receipt putaway among Double-category locations that belong
 * to a location group, and returns at most a configurable number of location IDs.
 * ReceiptPutawayFunction builds the request and calls BuildLoc, then GetLocs hands back the stored
 * result. BuildLoc queries active locations, drops any holding positive inventory, orders the rest
 * by floor occupancy, column and group, and then fills suggestions floor by floor in four passes.
 * Each BuildLoc call rebuilds the group map and appends every group's last location to the shared
 * outsideLocs list, which IsOverRemainLocLimit reads to decide whether a floor still keeps enough
 * free space. Move and replenishment entry points are not supported.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.CustomizedFunction;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// Holds state across one call sequence: ReceiptPutawayFunction stores its suggestions in
    /// locIds, and GetLocs reads them back.
    /// </summary>
    public class PELRIRELPutawayStrategyFunction : PutawayStrategyBase, ICustomizedFunction
    {
        /// <summary>
        /// Maps each location group to its locations ordered by PT_LOGICAL_LOC. It stays null until
        /// BuildLoc runs, so HasMoreOneOutsideLoc needs BuildLoc to have run first.
        /// </summary>
        private Dictionary<string, List<string>> locGroupDic;
        /// <summary>
        /// Holds the last location, by PT_LOGICAL_LOC, of every group. BuildLoc only appends to it
        /// and never clears it.
        /// </summary>
        private List<string> outsideLocs;
        /// <summary>
        /// Holds the result of the latest ReceiptPutawayFunction call and is null before that call.
        /// </summary>
        protected List<string> locIds;
        #region 货位属性自定义

        bool IsEmptyPalletsIn;
        /// <summary>
        /// Mirrors request.IsEmptyPalletsIn. When it is true, BuildLoc leaves the rule condition
        /// out of the location query.
        /// </summary>
        protected virtual bool IsEmptyPalletsInStorage { get { return IsEmptyPalletsIn; } set { IsEmptyPalletsIn = value; } }
        #endregion
        /// <summary>
        /// Has no range check. With 0 or a negative value, the first accepted location already
        /// meets the count &gt;= limit test, so BuildLoc returns one location.
        /// </summary>
        public void SetMaxSuggestLocCount(int count)
        {
            MAX_SUGGEST_LOC_COUNT = count;
        }
        /// <summary>
        /// Both constructors create outsideLocs so BuildLoc can append to it without a null check.
        /// </summary>
        public PELRIRELPutawayStrategyFunction(IWmsWorkContext unity) : base(unity)
        {
            outsideLocs = new List<string>();
        }

        public PELRIRELPutawayStrategyFunction()
        {
            outsideLocs = new List<string>();
        }

        /// <summary>
        /// Sets the default cap of 10 suggestions. BuildLoc returns as soon as the result list
        /// reaches it.
        /// </summary>
        private int MAX_SUGGEST_LOC_COUNT = 10;
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            // Must be set before the property is read while the SQL is built below.
            IsEmptyPalletsIn = request.IsEmptyPalletsIn;
            #region 货位属性自定义
            // Falls back to an empty rule detail so Rule is never null for the rest of the build.
            if (Rule == null)
            {
                Rule = new putaway_rule_detail();
            }
             
            
            #endregion
            // The same category string filters both the group lookup and the candidate SQL.
            string locType = LOC_TYPE_SC.Double.ToString();
            var locGroupInfos = new dbOp().GetByQuery<location>(p => p.LOC_CATEGORY_SC == locType && !string.IsNullOrEmpty(p.LOC_GROUP), true);
             
            var sql = @$"SELECT * FROM LOCATION LOCATION WHERE LOCATION.LOC_FLOOR IS NOT NULL AND LOCATION.LOC_FLOOR <> '' AND LOCATION.IS_ACTIVE = 'Y' AND LOCATION.STATUS = 'OK' AND LOCATION.LOC_CATEGORY_SC = '{locType}'";
            
            // Empty-pallet putaway skips the rule-based filter, so every active OK location of the
            // category stays a candidate.
            if (!IsEmptyPalletsInStorage)
            {
                sql = $"{sql} {GetRuleCondition()}";
            }

            //取所有对应的空货位
            var locMatchList = new dbOp().SqlQuery<location>(sql,null); 

            //所有货位组与对应下面的货位
            locGroupDic = locGroupInfos.GroupBy(p => p.LOC_GROUP)
                .ToDictionary(k => k.Key, v => v.OrderBy(o=>o.PT_LOGICAL_LOC).Select(p => p.LOC).ToList());

            //记录所有货位组中第二货位
            foreach (var keyValue in locGroupDic)
            {
                // Each group list is ordered by PT_LOGICAL_LOC, so Last() takes the highest one.
                // For example, a group holding A (PT 1) and B (PT 2) adds B.
                outsideLocs.Add(keyValue.Value.Last());
            }
            // These candidate IDs limit the inventory query to locations that could be suggested.
            var locIds = locMatchList.Select(p => p.LOC).ToList();
            //定义一个变量记录当前列表中的空货位的过滤器库存
            List<vinventory_std> hasInvList = new dbOp().GetByQuery<vinventory_std>(p => p.INV_QTY > 0 && locIds.Contains(p.LOC), true);
             
            //取当前所有到用库存的货位
            List<string> hasInvLocIds = hasInvList.Select(p => p.LOC).Distinct().ToList();
            //清除掉当前已经有库存的货位
            locMatchList.RemoveAll(d => hasInvLocIds.Contains(d.LOC));
            //货位使用数量校验
            CheckEmptyLocExist(locMatchList);
            //可用空货位数量校验
            CheckEmptyLocCount(locMatchList);
            // Maps each floor to its distinct count of stocked pallets. The Sort extension uses
            // this as the LOC_FLOOR ordering key.
            var floorSortValue = LocFloorSortValue(locMatchList, hasInvList);
            //将货位排序，按楼层，列，货位组
            locMatchList = locMatchList.Sort("LOC_FLOOR", floorSortValue).ThenBy(o => o.COLUMN).ThenBy(o => o.LOC_GROUP).ToList();
            //将每层中的空货位分离出来
            var floorCapacityInfo = locMatchList.GroupBy(p => p.LOC_FLOOR)
                .ToDictionary(k => k.Key, v => v.ToList());

            //定义一个集合，用以存放推荐的货位
            var resLocIds = new List<string>();
            // Each floor is handled separately. singleCount is a copy of the floor's list taken
            // before the passes remove groups, so each limit check measures against the floor's
            // full empty set.
            foreach (var floor in floorCapacityInfo)
            {
                //记录当前层级的单货位数量
                var singleCount = floor.Value.ToList();
                if (floor.Value.Any())
                {
                    //如果一个层中剩余的货位不足时，就不继续推荐
                    if (IsOverRemainLocLimit(floor.Value))
                    {
                        // Skips the whole floor when it already has fewer than 6 empty locations
                        // or none of them is an outside location.
                        continue;
                    }
                    //当前记录双货位中的当层当组中大于等于2个的剩余货位
                    List<string> tempSecondLoc = new List<string>();
                    //看其中双货位的数量
                    foreach (var doubleItem in floor.Value.GroupBy(p => p.LOC_GROUP)
                .ToDictionary(k => k.Key, v => v.ToList()).Where(f=> f.Value.Count >=2))
                    {
                        //加入第一个货位
                        var firstAddLoc = doubleItem.Value.OrderBy(o => o.PT_LOGICAL_LOC).First();

                        //添加货位数据
                        resLocIds.Add(firstAddLoc.LOC);
                        //只对单货位进行计算推荐数量限制
                        var singleList = singleCount.Where(f => !resLocIds.Contains(f.LOC)).ToList();

                        // The first location of a group with two or more empty slots is added
                        // provisionally. If the floor's remaining empties would fall below 6 or
                        // lose every outside location, the addition is undone and the group stays
                        // in the floor list for the later passes. For example, a floor with 8
                        // empties accepts at most 2 suggestions.
                        if (IsOverRemainLocLimit(singleList))
                        {
                            //移除加入的货位
                            resLocIds.Remove(firstAddLoc.LOC);
                        }
                        else
                        {
                            //货位数量已经足够时，直接返回推荐货位
                            if (resLocIds.Count >= MAX_SUGGEST_LOC_COUNT)
                            {
                                // On acceptance, the group's last location is held back in
                                // tempSecondLoc, and the whole group is removed from the floor
                                // list so the next passes skip it.
                                return resLocIds;
                            }
                            //记录第二货位到集合中
                            tempSecondLoc.Add(doubleItem.Value.OrderBy(o => o.PT_LOGICAL_LOC).ToList().Last()?.LOC);
                            //并移除成功匹配到同层同组的货位
                            floor.Value.RemoveAll(d => doubleItem.Key == d.LOC_GROUP);
                        }
                    }
                    //先处理单货位被取走的空货位
                    foreach (var secondLoc in floor.Value.Where(p=> outsideLocs.Contains(p.LOC)).ToList())
                    {
                        // Second pass: outside locations still left on the floor, such as those in
                        // groups with only one empty slot or groups rejected in the first pass.
                        // Each one goes through the same provisional add and limit check.
                        resLocIds.Add(secondLoc.LOC);
                        //只对单货位进行计算推荐数量限制
                        var singleList = singleCount.Where(f => !resLocIds.Contains(f.LOC)).ToList();

                        if (IsOverRemainLocLimit(singleList))
                        {
                            resLocIds.Remove(secondLoc.LOC);
                        }
                        else if (resLocIds.Count >= MAX_SUGGEST_LOC_COUNT)
                        {
                            return resLocIds;
                        }
                    }
                    //处理单货位
                    foreach (var secondLoc in floor.Value.Where(p => !outsideLocs.Contains(p.LOC)).ToList())
                    {
                        // Third pass: the remaining non-outside locations, checked the same way.
                        resLocIds.Add(secondLoc.LOC);
                        //只对单货位进行计算推荐数量限制
                        var singleList = singleCount.Where(f => !resLocIds.Contains(f.LOC)).ToList();

                        if (IsOverRemainLocLimit(singleList))
                        {
                            resLocIds.Remove(secondLoc.LOC);
                        }
                        else if (resLocIds.Count >= MAX_SUGGEST_LOC_COUNT)
                        {
                            return resLocIds;
                        }
                    }
                    //处理基本的双货位推荐
                    foreach (var secondLoc in tempSecondLoc)
                    {
                        // Fourth pass: the held-back last locations of groups whose first location
                        // was accepted. A group's pair is therefore offered only after the floor's
                        // single locations.
                        resLocIds.Add(secondLoc);
                        //只对单货位进行计算推荐数量限制
                        var singleList = singleCount.Where(f => !resLocIds.Contains(f.LOC)).ToList();

                        if (IsOverRemainLocLimit(singleList))
                        {
                            resLocIds.Remove(secondLoc);
                        }
                        else if (resLocIds.Count >= MAX_SUGGEST_LOC_COUNT)
                        {
                            return resLocIds;
                        }
                    }
                }
            }
            // Can return fewer than the cap, or an empty list, when every floor hits the
            // remaining-space limit.
            return resLocIds;
        }
        /// <summary>
        /// 计算每个楼层已有库存的托盘数，用于楼层排序，无库存的楼层记为0
        /// </summary>
        /// <param name="locMatchList"></param>
        /// <param name="invList"></param>
        /// <returns></returns>
        private Dictionary<string, int> LocFloorSortValue(List<location> locMatchList, List<vinventory_std> invList)
        {
            // Counts distinct LPN_ID values per floor. For example, rows for pallets P1, P1 and P2
            // on floor 2 give 2. Only inventory at candidate locations is included.
            var dicValue = invList.GroupBy(p => p.LOC_FLOOR)
                .ToDictionary(k => k.Key, v => v.Select(s => s.LPN_ID).Distinct().Count());
            // Floors with no inventory get 0, so every candidate floor has a sort key.
            foreach (var locFloor in locMatchList.Select(p => p.LOC_FLOOR).Distinct().ToList())
            {
                if (!dicValue.ContainsKey(locFloor))
                {
                    dicValue.Add(locFloor, 0);
                }
            }
            return dicValue;
        }
        /// <summary>
        /// 不超过剩余指定货位数时继续推荐，否则停止
        /// </summary>
        /// <param name="emptyLocList"></param>
        /// <returns></returns>
        private bool IsOverRemainLocLimit(List<location> emptyLocList)
        {
            //空货位少于6个，或剩余空货位中没有外侧货位时不进行推荐
            if (emptyLocList.Count < 6)
            {
                // Fewer than 6 remaining empties counts as over the limit. For example, 5 left
                // returns true.
                return true;
            }
            // Also over the limit when none of the remaining empties is an outside location.
            if (!emptyLocList.Any(p => outsideLocs.Contains(p.LOC)))
            {
                return true;
            }

            // At least 6 empties remain and at least one of them is an outside location, so
            // recommendation may continue.
            return false;
        }

        /// <summary>
        /// 是否包含货位组中的外侧货位
        /// </summary>
        /// <param name="emptyLocList"></param>
        /// <returns></returns>
        private bool HasMoreOneOutsideLoc(List<location> emptyLocList)
        {
            // Returns true on the first location that is the last entry of its group in
            // locGroupDic. Groups missing from the map are skipped.
            foreach(var item in emptyLocList)
            {
                if (locGroupDic.ContainsKey(item.LOC_GROUP) && item.LOC ==
                    locGroupDic[item.LOC_GROUP].Last())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 检查可用空货位数
        /// </summary>
        /// <param name="locMatchList"></param>
        private void CheckEmptyLocCount(List<location> locMatchList)
        {
            // Exactly 12 also throws. This check runs after the existence check, so an empty list
            // gets the other message.
            if (locMatchList.Count <= 12)
            {
                throw new BusinessException(C.R("推荐货位失败,没有可用空货位[Less Than 12],请检查!"));
            }
        }
        /// <summary>
        /// 查询空货位校验
        /// </summary>
        /// <param name="locMatchList"></param>
        private void CheckEmptyLocExist(List<location> locMatchList)
        {
            // Covers both a null list and an empty list.
            if (locMatchList == null || !locMatchList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的空货位,请检查!"));
            }
        }
        #region 手动对应的自定义函数
        /// <summary>
        /// 收货上架: suggests through BuildLoc under the given rule line; GetLocs returns the result.
        /// </summary>
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            // An explicit ruleDetail replaces the current rule. Otherwise the existing Rule is
            // kept, and BuildLoc substitutes an empty one if it is null.
            Rule = ruleDetail ?? Rule;
            // Recreates outsideLocs when it is null so BuildLoc can append to it.
            outsideLocs ??= new List<string>();
            // The request carries only the identifiers and quantity below, and the suggestions
            // land in the locIds field for GetLocs.
            locIds = BuildLoc(new SuggestLocRequestDTO()
            {
                OwnerId = putawatyDetail.OWNER_ID,
                SkuId = putawatyDetail.SKU_ID,
                LpnId = putawatyDetail.LPN_ID,
                ReceiptId = putawatyDetail.RECEIPT_ID,
                RDHGuid = rdhModel?.GUID,
                Qty = putawayQty
            });
        }
        /// <summary>
        /// 移位规则定制处理
        /// </summary>
        /// <param name="putawatyDetail"></param>
        /// <param name="putawayQty"></param>
        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
            // Always throws, so move putaway must not be routed to this function.
            throw new NotSupportedException();
        }
        /// <summary>
        /// 补货规则定制处理
        /// </summary>
        /// <param name="putawatyDetail"></param>
        /// <param name="putawayQty"></param>
        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
            // Always throws, so replenishment putaway must not be routed to this function.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null until ReceiptPutawayFunction has run.
        /// </summary>
        public List<string> GetLocs()
        {
            return locIds;
        }
        #endregion
    }
}
