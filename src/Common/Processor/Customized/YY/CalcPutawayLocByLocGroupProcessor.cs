/*
 * Chooses putaway locations by location group, letting the caller narrow the search before the
 * base CalcPutawayLocProcessor runs. Setters store an LPN count, a floor, a zone list and location
 * groups to avoid. The overrides read these values when they fetch same-lot groups, check the
 * remaining slots along a lane and pick the first location in an empty group. Same-lot groups come
 * from two unioned MySQL queries over current stock and status-10 planned moves, and are then
 * filtered by the stored limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    public class CalcPutawayLocByLocGroupProcessor : CalcPutawayLocProcessor
    {
        /// <summary>
        /// Lazily creates one zone matcher for the mode held in IsTwowayZone, handing it the outer
        /// processor and the work context.
        /// </summary>
        public class CalcPutawayLocZoneBuilder1 : CalcPutawayLocZoneBuilder
        {
            private IWmsWorkContext unity;
            private CalcPutawayLocSignleZoneMatchSurplusLoc signleZone;
            private CalcPutawayLocTwowayZoneMatchSurplusLoc twowayZone;
            private CalcPutawayLocProcessor parent;
            public bool IsTwowayZone { get; set; }

            public CalcPutawayLocZoneBuilder1(CalcPutawayLocProcessor parent, IWmsWorkContext unity)
            {
                this.unity = unity;
                this.parent = parent;
            }


            public override CalcPutawayLocZoneAbstrator GetPutawayLocZone(decimal putawayQty)
            {
                // Only the first call per mode returns a matcher; once the field is set, later
                // calls fall through and return null.
                if (IsTwowayZone)
                {
                    if (twowayZone == null)
                        return twowayZone = new CalcPutawayLocTwowayZoneMatchSurplusLoc(parent, unity);
                }
                else
                {
                    if (signleZone == null)
                        return signleZone = new CalcPutawayLocSignleZoneMatchSurplusLoc(parent, unity);
                }

                return null;
            }

        }
        /// <summary>
        /// LPN count set through SetPutawayQty; CalcLpnCount returns it as the number of slots a
        /// lane must still offer.
        /// </summary>
        private decimal lpnCount;

        /// <summary>
        /// 楼层限制
        /// </summary>
        protected decimal? restrictFloorId;
        /// <summary>
        /// 库区限制
        /// </summary>
        protected List<string> restrictZoneIds;

        /// <summary>
        /// 双库区满, 前排库区没满,在前排选取库位的截至库位号
        /// </summary>
        protected decimal zoneWithZone2MinPTLogical;
        /// <summary>
        /// 本次上架上架批次中,寻找可用库位避开的locGroup
        /// </summary>
        protected List<string> invalidLocGroups;

        public CalcPutawayLocByLocGroupProcessor(IWmsWorkContext unity) : base(unity)
        {
            // The zone list starts empty so GetPutawayLocZoneBuilder can call Contains without a
            // null check, and SetRestrictZoneIds keeps this by ignoring null. invalidLocGroups
            // stays null until it is set.
            restrictZoneIds = new List<string>();
        }

        public void SetPutawayQty(decimal putawayQty)
        {
            this.lpnCount = putawayQty;
        }

        /// <summary>
        /// Null means no floor limit; a value filters same-lot groups by Floor and the empty-group
        /// search by LOC_LEVEL.
        /// </summary>
        public void SetRestrictFloorId(decimal? restrictFloorId)
        {
            this.restrictFloorId = restrictFloorId;
        }
        /// <summary>
        /// 设置上架库区:
        /// 同一流程每组[单品,单批]上架时, 先上应优先满足相同批次剩余货位数的库位([单品,单批,同批次剩余货位数]剩余货位数要大于上架lpn数), 然后使用默认规则
        /// </summary>
        public void SetRestrictZoneIds(List<string> restrictZoneIds)
        {

            // Passing null keeps the previous list; pass an empty list to lift the zone limit.
            if (restrictZoneIds == null)
                return;
            this.restrictZoneIds = restrictZoneIds;
        }

        /// <summary>
        /// 设置本次上架批次中不可用的库位
        /// </summary>
        /// <param name="invalidLocGroups"></param>
        public void SetInvalidLocGroups(List<string> invalidLocGroups)
        {
            // The list is held as given; its items are later appended to the caller's list in
            // GetFirstLocInEmptyLocGroup, and null or empty means no group is avoided.
            this.invalidLocGroups = invalidLocGroups;
        }
        protected override decimal CalcLpnCount()
        {
            return lpnCount;
        }

        /// <summary>
        /// 获取相同货位存储多个相同批次lpn组集合
        /// </summary>
        protected override List<PutawayTaskLocGroup> GetSameSkuLotLocGroups()
        {
            // SKU_GROUP1 of the SKU rule is the location category that both queries match against
            // LOC_CATEGORY_SC.
            var skuRule = OwnerInfo.GetSkuRule(PutawayLocInfo.OwnerId, PutawayLocInfo.SkuId);
            // Groups locations holding positive stock of the same owner, SKU and external lot. The
            // numerically ordered GROUP_CONCAT cut by SUBSTRING_INDEX makes MIN_LOC_SEQ and
            // MAX_LOC_SEQ the lowest and highest PT_LOGICAL_LOC of each group; ZONE and FLOOR are
            // the smallest COLUMN and LOC_LEVEL.
            var hasInvLotSqlmodel = $@"SELECT LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                                FROM INV_LOT_LOC_LPN_CASE INV
                                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                                WHERE INV.OWNER_ID = @OwnerId AND INV.SKU_ID = @SkuId AND  LOT.EXTERNAL_LOT = @ExternalLot AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = @LocCategory AND INV.INV_QTY > 0
                                GROUP BY LOC_GROUP";
            // The second query takes planned moves in status 10 of the same owner, SKU and lot,
            // filtered by category.
            var putawayPlanInfo = $@"SELECT L.LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                                FROM INV_MOVE_PICK_DETAIL MOVE
                                INNER JOIN LOT_ATTRIBUTE LOT ON MOVE.LOT = LOT.LOT
                                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                                WHERE MOVE_STATUS_SC = 10 AND MOVE.OWNER_ID = @OwnerId AND MOVE.SKU_ID = @SkuId AND LOT.EXTERNAL_LOT = @ExternalLot AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = @LocCategory
                                GROUP BY LOC_GROUP";
            // Null ids become empty strings before binding; PutawayLocInfo.Lot and the SKU rule
            // are dereferenced here, so both must be present.
            var sqlParams = new
            {
                OwnerId = PutawayLocInfo.OwnerId ?? string.Empty,
                SkuId = PutawayLocInfo.SkuId ?? string.Empty,
                ExternalLot = PutawayLocInfo.Lot.EXTERNAL_LOT ?? string.Empty,
                LocCategory = skuRule.SKU_GROUP1 ?? string.Empty
            };
            // UNION drops rows that match in every column, so a group with the same bounds in
            // stock and planned moves appears once, while differing bounds give two rows. Results
            // are sorted by LOC_GROUP before filtering.
            var sameSkuLotLocGroups = base.Crud.SqlQuery<PutawayTaskLocGroup>($"{hasInvLotSqlmodel} UNION {putawayPlanInfo}", sqlParams).OrderBy(n => n.LOC_GROUP).ToList();
            sameSkuLotLocGroups = FilterRestrict(sameSkuLotLocGroups);
            return sameSkuLotLocGroups;
        }

        /// <summary>
        /// Each filter is skipped when its setting is null or, for lists, empty. Example: floor 2,
        /// zones {"1"} and invalid {"G5"} keep only floor-2 groups in zone 1 other than G5.
        /// </summary>
        protected List<PutawayTaskLocGroup> FilterRestrict(List<PutawayTaskLocGroup> sameSkuLots)
        {
            if (restrictFloorId != null)
                sameSkuLots = sameSkuLots.Where(n => n.Floor == this.restrictFloorId).ToList();
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
                sameSkuLots = sameSkuLots.Where(n => restrictZoneIds.Contains(n.ZONE)).ToList();
            if (invalidLocGroups != null && invalidLocGroups.Count > 0)
            {
                sameSkuLots = sameSkuLots.Where(n => !invalidLocGroups.Contains(n.LOC_GROUP)).ToList();
            }
            return sameSkuLots;
        }

        /// <summary>
        /// 过滤相同开业库存货位集合
        /// 1.楼层过滤: restrictFloorId有值时为已选过楼层的上架
        /// 2.库区过滤: restrictZoneIds有值时, 如果含有单库区,双库区任一zone,则另一zone不可用(因为字典序问题导致的)
        /// 3.过滤无效库区
        /// 4.过滤被占库位
        /// </summary>
        protected override List<PutawayTaskLocGroup> FilterSameSkuLotLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            //1.楼层过滤
            if (restrictFloorId != null)
                putawayTaskLocGroups = putawayTaskLocGroups.Where(n => restrictFloorId == n.Floor).ToList();
            // 2.库区过滤
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
                putawayTaskLocGroups = putawayTaskLocGroups.Where(n => restrictZoneIds.Contains(n.ZONE)).ToList();
            //3.过滤无效库区,4.过滤被占库位
            return base.FilterSameSkuLotLocGroups(putawayTaskLocGroups);
        }
        /// <summary>
        /// 货位是否匹配剩余货位数
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="direction">上架方向</param>
        /// <param name="isTwowayZone">是否为双库区</param>
        /// <returns></returns>
        protected override bool IsMatchSurplusLoc(LocGroupSeq loc, LocGroupDirection direction, bool isTwowayZone)
        {
            int flag = 1;//0左;1右
            // LOC_SEQ is filled from the location's PT_LOGICAL_LOC when it is empty, and Seq is
            // parsed from it; both stay set on the caller's object.
            if (string.IsNullOrEmpty(loc.LOC_SEQ))
            {
                loc.LOC_SEQ = this.Crud.GetByID<location>(loc.LOC).PT_LOGICAL_LOC;
            }
            loc.Seq = Convert.ToDecimal(loc.LOC_SEQ);
            // In the front direction of a two-way zone, slots count down towards 1, so Seq itself
            // is the number of free slots; Seq 3 with 4 LPNs fails.
            if (isTwowayZone && direction == LocGroupDirection.Front)
            {
                if (loc.Seq < CalcLpnCount())
                    return false;
            }
            else
            {
                // Otherwise slots run from Seq to the lane end, which is 26 in a two-way zone and
                // 7 in a single one. Seq 5 in a single zone leaves 7 - 5 + 1 = 3 slots, enough for
                // 3 LPNs but not 4.
                if ((isTwowayZone ? 26 : 7) - loc.Seq + 1 < CalcLpnCount())
                {
                    return false;
                }
            }


            // For a passing front-direction two-way location outside the left half, HalfFlag is
            // set to flag; otherwise HalfFlag keeps its previous value.
            if (isTwowayZone && direction == LocGroupDirection.Front)
            {
                if (!CalcPutawayLocTwowayZone.IsLeftHalf(loc.Seq))
                    HalfFlag = flag;
            }
            return true;
        }

        protected override location GetFirstLocInEmptyLocGroup(List<string> locGroupsHasInv, decimal putawayQty, bool isStartByPutawayQty, string sort = "", params string[] zoneIds)
        {
            // Zones outside the restriction are dropped, and the intersection may leave no zone at
            // all.
            if (restrictZoneIds != null && restrictZoneIds.Count > 0)
                zoneIds = zoneIds.Intersect(restrictZoneIds).ToArray();
            var skuRule = OwnerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            string notLocGroups = string.Empty;
            string notPTLogical = string.Empty;
            string locLevel = string.Empty;
            // AddRange grows the caller's list, so the avoided groups remain in it after this
            // call.
            if (invalidLocGroups != null)
                locGroupsHasInv.AddRange(invalidLocGroups);
            //只找LocGroup为空的货位
            if (locGroupsHasInv.Count > 0)
                notLocGroups = $"AND LOC_GROUP NOT IN ('{CommonMethod.GetSqlIn(locGroupsHasInv)}')";
            // With isStartByPutawayQty set, only locations whose PT_LOGICAL_LOC is at least
            // putawayQty qualify.
            if (isStartByPutawayQty)
                notPTLogical = $"AND CAST(PT_LOGICAL_LOC AS DECIMAL)  >= {putawayQty}";
            if (restrictFloorId != null)
                locLevel = $"AND LOC_LEVEL  = {restrictFloorId}";
            // The #...# placeholders are replaced with the clauses built above or with empty text.
            // X_COORD >= putawayQty always applies, sort sets the X_COORD direction (empty means
            // ascending), and LIMIT 1 keeps the first row.
            string sql = $@"
                        SELECT *
                        FROM location
                        WHERE LOC_CATEGORY_SC = @LocCategory AND IS_ACTIVE = 'Y' AND `STATUS` = 'OK' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') AND X_COORD >= {putawayQty}
                        #AND_LOC_GROUP# #AND_PT_LOGICAL_LOC# #AND_LOC_LEVEL#
                        ORDER BY X_COORD {sort},LOC_GROUP,PT_LOGICAL_LOC
                        LIMIT 1";
            return Crud.SqlQuery<location>(sql.Replace("#AND_LOC_GROUP#", notLocGroups).Replace("#AND_PT_LOGICAL_LOC#", notPTLogical).Replace("#AND_LOC_LEVEL#", locLevel), new { LocCategory = skuRule.SKU_GROUP1 ?? string.Empty }).FirstOrDefault();
        }

        protected override CalcPutawayLocZoneBuilder GetPutawayLocZoneBuilder()
        {
            // A fresh builder is created per call, so each call can yield a new matcher; two-way
            // mode is chosen only when zone "2" is in the restriction list.
            return new CalcPutawayLocZoneBuilder1(this, this.unity) { IsTwowayZone = restrictZoneIds.Contains("2") };
        }
    }
}
