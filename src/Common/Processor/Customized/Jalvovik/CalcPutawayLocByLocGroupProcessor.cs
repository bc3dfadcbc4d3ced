/*
 * Computes putaway locations by location group. The setters store the quantity, an optional floor,
 * a zone list and excluded groups, and the overrides here read that state, so the setters need to
 * be called before those overrides run. Candidate groups that already hold, or are about to
 * receive, the same owner, SKU and external lot come from a SQL union and are narrowed by those
 * restrictions. An empty group's first location comes from a parameterised query assembled from
 * optional clauses. A per-location check tests whether the sequence leaves room for the quantity,
 * and a nested builder supplies a single-zone or two-way zone matcher depending on whether zone
 * "2" is restricted.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Customized.Jalvovik;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    /// <summary>
    /// 智能上架库位计算器-按库位组计算
    /// 1.具体库逻辑移到CalcPutawayLocProcessor的抽象类
    /// 
    /// </summary>
    public class CalcPutawayLocByLocGroupProcessor : CalcPutawayLocProcessor
    {
        /// <summary>
        /// 上架数量
        /// </summary>
        private decimal lpnCount;

        /// <summary>
        /// 限制楼层ID
        /// </summary>
        protected decimal? restrictFloorId;

        /// <summary>
        /// 限制巷道ID
        /// </summary>
        protected List<string> restrictZoneIds;

        /// <summary>
        /// 比单巷道最小值还小的符合库位
        /// </summary>
        protected decimal zoneWithZone2MinPTLogical;

        /// <summary>
        /// 非常规库位组
        /// </summary>
        protected List<string> invalidLocGroups;

        /// <summary>
        /// 智能上架库位计算器
        /// 1、层，2、巷道，3、以库位组优先选择上架库位
        /// </summary>
        public CalcPutawayLocByLocGroupProcessor(IWmsWorkContext unity) : base(unity)
        {
            // Starts empty so FilterRestrict, GetFirstLocInEmptyLocGroup and
            // GetPutawayLocZoneBuilder can call Count or Contains without a null check.
            restrictZoneIds = new List<string>();
        }

        /// <summary>
        /// 设置上架数量
        /// </summary>
        public void SetPutawayQty(decimal putawayQty) 
        {
            // This value is the only thing CalcLpnCount returns, and IsMatchSurplusLoc compares it
            // with the room left at a location; it stays 0 until set.
            lpnCount = putawayQty;
        }

        /// <summary>
        /// 设置限制楼层ID
        /// </summary>
        public void SetRestrictFloorId(decimal? restrictFloorId)
        {
            this.restrictFloorId = restrictFloorId;
        }
        
        /// <summary>
        /// 设置限制巷道ID
        /// </summary>
        public void SetRestrictZoneIds(List<string> restrictZoneIds)
        {
            // A null argument keeps the current list, so this setter never makes the list null.
            if (restrictZoneIds == null) return;
            this.restrictZoneIds = restrictZoneIds;
        }

        /// <summary>
        /// 非常规库位组
        /// </summary>
        /// <param name="invalidLocGroups"></param>
        public void SetInvalidLocGroups(List<string> invalidLocGroups)
        {
            // Null is accepted; FilterRestrict and GetFirstLocInEmptyLocGroup both skip the
            // exclusion when the list is null.
            this.invalidLocGroups = invalidLocGroups;
        }

        /// <summary>
        /// 计算需分配库存
        /// </summary>
        protected override decimal CalcLpnCount()
        {
            return lpnCount;
        }

        protected override List<PutawayTaskLocGroup> GetSameSkuLotLocGroups()
        {
            var skuRule = OwnerInfo.GetSkuRule(PutawayLocInfo.OwnerId, PutawayLocInfo.SkuId);

            // Each group's smallest and largest PT_LOGICAL_LOC come from a GROUP_CONCAT sorted
            // numerically, taking its first element; for values '2', '10', '3' that gives '2' and
            // '10', where a plain string sort would give '3' as the largest. ZONE and FLOOR are
            // the group's minimum COLUMN and LOC_LEVEL.
            var sql = $@"SELECT LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                                FROM INV_LOT_LOC_LPN_CASE INV
                                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                                WHERE INV.OWNER_ID = @OwnerId AND INV.SKU_ID = @SkuId AND  LOT.EXTERNAL_LOT = @ExternalLot AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = @SkuGroup1 AND INV.INV_QTY > 0
                                GROUP BY LOC_GROUP";
            // Groups that are the target of moves with status 10 of the same owner, item and lot.
            var sql2 = $@"SELECT L.LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                                FROM INV_MOVE_PICK_DETAIL MOVE
                                INNER JOIN LOT_ATTRIBUTE LOT ON MOVE.LOT = LOT.LOT
                                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                                WHERE MOVE_STATUS_SC = 10 AND MOVE.OWNER_ID = @OwnerId AND MOVE.SKU_ID = @SkuId AND LOT.EXTERNAL_LOT = @ExternalLot AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = @SkuGroup1
                                GROUP BY LOC_GROUP";
            var parameters = new
            {
                OwnerId = PutawayLocInfo.OwnerId,
                SkuId = PutawayLocInfo.SkuId,
                ExternalLot = PutawayLocInfo.Lot.EXTERNAL_LOT,
                SkuGroup1 = skuRule.SKU_GROUP1
            };
            // UNION drops only rows identical in every column, so a group found in both stock and
            // moves with different bounds is kept twice. The combined rows are sorted by group
            // before the restrictions are applied.
            var result = Crud.SqlQuery<PutawayTaskLocGroup>($"{sql} UNION {sql2}", parameters).OrderBy(n => n.LOC_GROUP).ToList();
            result = FilterRestrict(result);
            return result;
        }

        /// <summary>
        /// The floor, zone and excluded-group filters apply one after another, so a group must pass
        /// every filter that is set; with nothing set, the list comes back unchanged.
        /// </summary>
        protected List<PutawayTaskLocGroup> FilterRestrict(List<PutawayTaskLocGroup> sameSkuLots)
        {
            if (restrictFloorId != null)
            {
                sameSkuLots = sameSkuLots.Where(n => n.Floor == restrictFloorId).ToList();
            }
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
            {
                sameSkuLots = sameSkuLots.Where(n => restrictZoneIds.Contains(n.ZONE)).ToList();
            }
            if (invalidLocGroups != null && invalidLocGroups.Count > 0)
            {
                sameSkuLots = sameSkuLots.Where(n => !invalidLocGroups.Contains(n.LOC_GROUP)).ToList();
            }
            return sameSkuLots;
        }

        /// <summary>
        /// Only the first restriction that is set is applied: a floor restriction returns at once
        /// without the zone filter or the base filtering, and a zone restriction also skips the
        /// base filtering.
        /// </summary>
        protected override List<PutawayTaskLocGroup> FilterSameSkuLotLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            if (restrictFloorId != null)
            {
                return putawayTaskLocGroups.Where(n => restrictFloorId == n.Floor).ToList();
            }
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
            {
                return putawayTaskLocGroups.Where(n => restrictZoneIds.Contains(n.ZONE)).ToList();
            }
            return base.FilterSameSkuLotLocGroups(putawayTaskLocGroups);
        }

        protected override bool IsMatchSurplusLoc(LocGroupSeq loc, LocGroupDirection direction, bool isTwowayZone)
        {

            int tag = 1;       // 存放标签
            // When the sequence is missing it is read from the location record and written back
            // onto loc, so later calls reuse it.
            if (string.IsNullOrEmpty(loc.LOC_SEQ))
            {
                loc.LOC_SEQ = Crud.GetByID<location>(loc.LOC).PT_LOGICAL_LOC;
            }
            // Throws if the sequence text is not numeric.
            loc.Seq = Convert.ToDecimal(loc.LOC_SEQ);
            if (isTwowayZone && direction == LocGroupDirection.Front)
            {
                // Front side of a two-way zone: a sequence of 3 with a quantity of 5 fails, and a
                // sequence of 5 or more passes.
                if (loc.Seq < CalcLpnCount())
                {
                    return false;
                }
            }
            else
            {
                // Otherwise the room is counted from Seq up to 28 (two-way) or 15 (single)
                // inclusive; in a single zone, Seq 12 leaves 15-12+1=4 slots, so a quantity of 5
                // fails, while Seq 10 leaves 6 and passes.
                if (((isTwowayZone ? 28 : 15) - loc.Seq + 1) < CalcLpnCount())
                {
                    return false;
                }
            }
            // Only a two-way front location outside the left half sets HalfFlag to 1; other
            // matches leave HalfFlag as it was.
            if (isTwowayZone && direction == LocGroupDirection.Front && !CalcPutawayLocTwowayZone.IsLeftHalf(loc.Seq))
            {
                HalfFlag = tag;
            }
            return true;
        }

        protected override location GetFirstLocInEmptyLocGroup(List<string> locGroupsHasInv, decimal putawayQty, bool isStartByPutawayQty, string sort = "", params string[] zoneIds)
        {
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
            {
                // The zones asked for are narrowed to the restricted ones when a restriction list
                // is set.
                zoneIds = zoneIds.Intersect(restrictZoneIds).ToArray();
            }
            
            var skuRule = OwnerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            var andLocGroup = string.Empty;
            var andPT_LOGICAL_LOC = string.Empty;
            var andLocLevel = string.Empty;


            // The excluded groups are appended to the caller's list itself, so the caller sees the
            // additions after this call returns.
            if (invalidLocGroups != null)
            {
                //如果有货库位组增加非常规
                locGroupsHasInv.AddRange(invalidLocGroups);
            }
            if (locGroupsHasInv.Count > 0)
            {
                // Each clause left empty removes its placeholder from the SQL, so its condition is
                // simply absent.
                andLocGroup = "AND LOC_GROUP NOT IN @LocGroupsHasInv";
            }

            if (isStartByPutawayQty)
            {
                andPT_LOGICAL_LOC = "AND CAST(PT_LOGICAL_LOC AS DECIMAL)  >= @PutawayQty";
            }

            if (restrictFloorId != null)
            {
                andLocLevel = "AND LOC_LEVEL  = @RestrictFloorId";
            }
            var normalizedSort = sort?.Trim().ToUpperInvariant();
            // Only ASC or DESC reach the ORDER BY text; any other value, including null, leaves
            // X_COORD in the database's default ascending order.
            var orderBy = normalizedSort == "DESC" || normalizedSort == "ASC" ? normalizedSort : string.Empty;

            var parameters = new
            {
                SkuGroup1 = skuRule.SKU_GROUP1,
                ZoneIds = zoneIds,
                PutawayQty = putawayQty,
                LocGroupsHasInv = locGroupsHasInv,
                RestrictFloorId = restrictFloorId
            };

            // Returns the first location ordered by X_COORD, then group, then sequence, or null
            // when no row matches. X_COORD must reach the quantity whether or not
            // isStartByPutawayQty also adds the PT_LOGICAL_LOC bound.
            return Crud.SqlQuery<location>($@"SELECT *
                        FROM location
                        WHERE LOC_CATEGORY_SC = @SkuGroup1 AND IS_ACTIVE = 'Y' AND `STATUS` = 'OK' AND `COLUMN` IN @ZoneIds AND X_COORD >= @PutawayQty
                        #AND_LOC_GROUP# #AND_PT_LOGICAL_LOC# #AND_LOC_LEVEL#
                        ORDER BY X_COORD {orderBy},LOC_GROUP,PT_LOGICAL_LOC
                        LIMIT 1".Replace("#AND_LOC_GROUP#", andLocGroup).Replace("#AND_PT_LOGICAL_LOC#", andPT_LOGICAL_LOC).Replace("#AND_LOC_LEVEL#", andLocLevel), parameters).FirstOrDefault();

        }

        protected override CalcPutawayLocZoneBuilder GetPutawayLocZoneBuilder()
        {
            // Two-way mode is chosen when the restricted zones contain "2"; because the list
            // starts empty, it is single-zone by default.
            return new CalcPutawayLocZoneBuilder1(this, unity) { IsTwowayZone = restrictZoneIds.Contains("2") };
        }


        public class CalcPutawayLocZoneBuilder1 : CalcPutawayLocZoneBuilder
        {
            private IWmsWorkContext unity;
            private CalcPutawayLocSignleZoneMatchSurplusLoc signleZone;
            private CalcPutawayLocTwowayZoneMatchSurplusLoc twowayZone;
            public bool IsTwowayZone { get; set; }
            private CalcPutawayLocProcessor parent;

            public CalcPutawayLocZoneBuilder1 (CalcPutawayLocProcessor parent, IWmsWorkContext unity):base()
            {
                this.unity = unity;
                this.parent = parent;
            }

            /// <summary>
            /// Each matcher is created on the first call for its mode and returned then; any later
            /// call in the same mode finds the field set and returns null.
            /// </summary>
            public override CalcPutawayLocZoneAbstrator GetPutawayLocZone(decimal putawayQty)
            {
                if (IsTwowayZone)
                {
                    if (twowayZone == null)
                    {
                        //2巷道
                        twowayZone = new CalcPutawayLocTwowayZoneMatchSurplusLoc(parent, unity);
                        return twowayZone;
                    }
                }
                else
                {
                    //单巷道
                    if (signleZone == null)
                    {
                        signleZone = new CalcPutawayLocSignleZoneMatchSurplusLoc(parent, unity);
                        return signleZone;
                    }
                }
                return null;
            }
        }
    }
}
