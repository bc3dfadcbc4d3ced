/*
 * Recommends a putaway location for one receipt line and exposes it through Loc, LocModel and
 * HalfFlag. SetReceiptInfo must be called first, because the LPN count reads the receipt, the line
 * and the quantity that it registers in relatedData. Exceute checks the request and resets the
 * outputs. It then tries to continue right after a location group that already holds the same
 * owner, SKU and external lot. If that fails, it converts the quantity into an LPN count and asks
 * CalcPutawayLocZoneBuilder for zone calculators one at a time until one of them returns a
 * location. Each zone calculator calls back into the processor's query methods. The calculators
 * share its request, its cache of group locations and its HalfFlag.
 */
namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public partial class CalcPutawayLocProcessor : IRequestProcessor<PutawayLocInfo>
    {
        /// <summary>
        /// Work context that supplies every dependency and is handed on to each zone calculator.
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// Repository used for both LINQ queries and the raw MySQL statements below.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud;

        /// <summary>
        /// Cache that looks up SKU, SKU UDF and SKU rule rows by owner and SKU.
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Location lookup by code, used only by CheckLocGroupEnableByLoc.
        /// </summary>
        private CacheLocInfo cacheLocInfo;

        /// <summary>
        /// Holds the receipt id, line id and putaway quantity registered by SetReceiptInfo;
        /// Receipt, Detail and CalcLpnCount all read from it.
        /// </summary>
        private ReceiptRelatedData relatedData;

        /// <summary>
        /// Request of the current Exceute call. The SQL builders read OwnerId, SkuId, Lot and
        /// FilterWhere from it, so it must be assigned before any query runs.
        /// </summary>
        protected PutawayLocInfo putawayLocInfo;

        public CalcPutawayLocProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The processor keeps each resolved dependency for its whole life, so one instance
            // keeps using the same cached receipt data across calls.
            crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            // Resolved as the concrete cache type and held through its ReceiptRelatedData base.
            relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            cacheLocInfo = unity.Resolve<CacheLocInfo>();
        }

        /// <summary>
        /// 收货单抬头
        /// </summary>
        public receipt Receipt => relatedData.GetOrder();

        /// <summary>
        /// 收货单明细
        /// </summary>
        public receipt_detail Detail => relatedData.GetDetail();

        /// <summary>
        /// // 上架推荐库位
        /// </summary>
        public string Loc { get; private set; }

        /// <summary>
        /// 库位模型
        /// </summary>
        public location LocModel { get; private set; }

        /// <summary>
        /// 设置是否检查库位组启用（为了解决移库和重新计算库位）
        /// </summary>
        /// <param name="isCheckLocGroupEnableByLoc"></param>
        public void SetIsCheckLocGroupEnableByLoc(bool isCheckLocGroupEnableByLoc) => _isCheckLocGroupEnableByLoc = isCheckLocGroupEnableByLoc;

        // Checked unless a caller turns it off (BaseInfoService.169.cs sets false).
        private bool _isCheckLocGroupEnableByLoc = true;

        /// <summary>
        /// Cleared to null by Reset on every call; the twoway zone calculators set it to 1, and
        /// nothing here sets any other value.
        /// </summary>
        public decimal? HalfFlag { get; protected set; }

        protected TwowayRestrict TwowayRestrict1 { get => twowayRestrict; set => twowayRestrict = value; }
        /// <summary>
        /// Protected wrappers over the private fields so derived processors and nested calculators
        /// can read or swap them.
        /// </summary>
        protected CacheOwnerInfo OwnerInfo { get => ownerInfo; set => ownerInfo = value; }
        protected PutawayLocInfo PutawayLocInfo { get => putawayLocInfo; set => putawayLocInfo = value; }
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase Crud { get => crud; set => crud = value; }

        /// <summary>
        /// 合并计算改造：检查sku+lot
        /// </summary>
        public bool IsValidSameSkuLot { get; set; }

        /// <summary>
        /// 上架的库位层级限制库位
        /// </summary>
        protected List<decimal> LimitPutawayLocLevel =>
            new List<decimal> { 3 };

        /// <summary>
        /// Feeds the receipt context that CalcLpnCount needs; call it before Exceute for each line,
        /// otherwise the receipt checks throw.
        /// </summary>
        public void SetReceiptInfo(string receiptId, decimal lineId, decimal putawayQty)
        {
            relatedData.Register(receiptId);
            relatedData.RegisterDetail(lineId);
            relatedData.SetPutawayQty(putawayQty);
        }

        /// <summary>
        /// Rejects a null or non-positive STORAGE_RATE, which keeps the division in CalcLpnCount
        /// from dividing by zero or giving a negative count.
        /// </summary>
        private void CheckStorageRate(sku sku)
        {
            if (sku.STORAGE_RATE == null || sku.STORAGE_RATE <= 0)
            {
                // The message text comes from resource keys, with the column label and the
                // offending value filled in.
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000003"), C.R("STORAGE_RATE"), sku.STORAGE_RATE));
            }
        }

        /// <summary>
        /// Throws a BusinessException naming the order and line when the registered line cannot be
        /// found.
        /// </summary>
        private void CheckExistReceiptDetail()
        {
            if (Detail == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000004"), C.R("RECEIPT_ID"), relatedData.OrderId, C.R("LINE_ID"), relatedData.LineId));
            }
        }

        /// <summary>
        /// Throws a BusinessException naming the order when the registered receipt cannot be found.
        /// </summary>
        private void CheckExistReceipt()
        {
            if (Receipt == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("RECEIPT_ID"), relatedData.OrderId));
            }
        }

        /// <summary>
        /// 上架LPN数: 上架数量 / 货品存储频率(STORAGE_RATE), 向上取整
        /// </summary>
        protected virtual decimal CalcLpnCount()
        {
            // The receipt is checked before the detail so the error names the missing header
            // first.
            CheckExistReceipt();
            CheckExistReceiptDetail();
            var sku = ownerInfo.GetSku(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            CheckStorageRate(sku);
            // Rounds up, so a partial LPN still counts as one: 100 units at STORAGE_RATE 8 gives
            // 12.5, which becomes 13.
            return Math.Ceiling(relatedData.PutawayQty / sku.STORAGE_RATE.Value);
        }

        /// <summary>
        /// Entry point. It validates the request, then tries the same-lot continuation, then the
        /// zone calculators, and stops at the first non-empty location.
        /// </summary>
        public void Exceute(PutawayLocInfo putawayLocInfo)
        {
            if (putawayLocInfo is null)
            {
                throw new ArgumentNullException(nameof(putawayLocInfo));
            }

            // Lot is required because GetSameSkuLotLocGroups reads Lot.EXTERNAL_LOT without a null
            // check.
            if (putawayLocInfo.Lot is null)
            {
                throw new ArgumentNullException($"{nameof(putawayLocInfo)}.{nameof(putawayLocInfo.Lot)}");
            }

            if (string.IsNullOrEmpty(putawayLocInfo.OwnerId))
            {
                throw new ArgumentNullException($"{nameof(putawayLocInfo)}.{nameof(putawayLocInfo.OwnerId)}");
            }

            if (string.IsNullOrEmpty(putawayLocInfo.SkuId))
            {
                throw new ArgumentNullException($"{nameof(putawayLocInfo)}.{nameof(putawayLocInfo.SkuId)}");
            }

            // Clears Loc and HalfFlag so a result from an earlier call on this instance cannot
            // leak into this one.
            Reset();

            // Must happen before GetPutawayTaskLoc, whose queries read OwnerId, SkuId, Lot and
            // FilterWhere from this field.
            this.putawayLocInfo = putawayLocInfo;

            // First choice is the next location after stock of the same owner, SKU and external
            // lot, and it ends the call at once without computing an LPN count.
            Loc = GetPutawayTaskLoc();
            if (!string.IsNullOrEmpty(Loc))
            {
                return;
            }

            // The count is in LPNs, not units; a putaway quantity of 0 yields 0 and leaves Loc
            // null.
            decimal qty = CalcLpnCount();
            if (qty <= 0)
            {
                return;
            }

            // A new builder per call, so each zone calculator is created and tried at most once
            // for this request.
            CalcPutawayLocZoneBuilder calcPutawayLocZoneBuilder = GetPutawayLocZoneBuilder();
            // For 10 LPNs the builder hands out the single zone, then the twoway zone, then null.
            // For 20 LPNs it hands out twoway, then single, then null. The loop also ends as soon
            // as Loc is non-empty.
            do
            {
                CalcPutawayLocZoneAbstrator zoneCalc = calcPutawayLocZoneBuilder.GetPutawayLocZone(qty);
                if (zoneCalc == null)
                {
                    break;
                }

                Loc = zoneCalc.CalcPutawayLoc(qty);
                // LocModel is overwritten after every attempt, even when the attempt returned no
                // location.
                LocModel = zoneCalc.LocModel;
            } while (string.IsNullOrEmpty(Loc));
        }

        /// <summary>
        /// Picks a free location in columns 1, 2 or 3 and also writes it to Loc. Level-3 locations
        /// are included only when SKU_UDF5 is "Y". A location counts as occupied if it appears in
        /// vinventory.
        /// </summary>
        private string GetPutLoc()
        {
            var skuUdf = crud.GetByID<sku_udf>(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            // If the same SKU and lot already sits in some groups, only those groups are
            // candidates; otherwise every group with a location in columns 1 to 3 qualifies.
            var oneSkuExternalLotLocGroups = GetSameSkuLotLocGroups();
            var locations = crud.GetQueryableByQuery<location>(x => x.IS_ACTIVE == "Y", false).ToList();
            if (skuUdf?.SKU_UDF5 != "Y")
            {
                locations = locations.Where(x => x.LOC_LEVEL != 3).ToList();
            }

            var loclist = locations.Where(x => x.COLUMN == "2" || x.COLUMN == "1" || x.COLUMN == "3").Select(x => x.LOC).ToList();
            var invloclist = crud.GetQueryableByQuery<vinventory>(x => loclist.Contains(x.LOC), false).ToList().Select(x => x.LOC).ToList();

            decimal putawayQty = this.CalcLpnCount();

            List<string> locgroup = new List<string>();
            if (oneSkuExternalLotLocGroups == null || oneSkuExternalLotLocGroups.Count == 0)
            {
                locgroup = locations.Where(x => loclist.Contains(x.LOC)).Select(x => x.LOC_GROUP).ToList();
            }
            else
            {
                locgroup = oneSkuExternalLotLocGroups.Select(x => x.LOC_GROUP).ToList();
            }
            var allloc = locations.Where(x => locgroup.Contains(x.LOC_GROUP)).OrderByDescending(x => x.LOC_GROUP).Select(x => x.LOC).ToList();
            var exceptloc = allloc.Except(invloclist).ToList();
            // PT_LOGICAL_LOC is compared as text here, so "10" sorts before "9"; groups are taken
            // in descending LOC_GROUP order.
            var aislelocal = locations.Where(x => exceptloc.Contains(x.LOC) && (x.COLUMN == "1" || x.COLUMN == "3")).OrderByDescending(x => x.LOC_GROUP).ThenBy(x => x.PT_LOGICAL_LOC).FirstOrDefault()?.LOC;
            var shelfliftloc = locations.Where(x => exceptloc.Contains(x.LOC) && x.COLUMN == "2").OrderByDescending(x => x.LOC_GROUP).ThenBy(x => x.PT_LOGICAL_LOC).FirstOrDefault()?.LOC;
            // Below 15 LPNs, columns 1 and 3 are preferred and column 2 is the fallback; from 15
            // upward the preference is reversed.
            if (putawayQty < 15)
            {
                Loc = aislelocal;
                if (string.IsNullOrEmpty(Loc))
                {
                    Loc = shelfliftloc;
                }
            }
            else
            {
                Loc = shelfliftloc;
                if (string.IsNullOrEmpty(Loc))
                {
                    Loc = aislelocal;
                }
            }
            return Loc;
        }

        /// <summary>
        /// Virtual so a derived processor can supply a builder with a different zone order.
        /// </summary>
        protected virtual CalcPutawayLocZoneBuilder GetPutawayLocZoneBuilder()
        {
            return new CalcPutawayLocZoneBuilder(this, unity);
        }

        private void Reset()
        {
            Loc = null;
            HalfFlag = null;
        }

        /// <summary>
        /// Walks the groups that already hold this owner, SKU and external lot. For each group it
        /// takes the location right after the group's highest occupied sequence. It returns the
        /// first such location whose group passes CheckLocGroupEnableByLoc.
        /// </summary>
        private string GetPutawayTaskLoc()
        {
            var putawayTaskLocGroups = GetSameSkuLotLocGroups();
            if (putawayTaskLocGroups.Count == 0)
            {
                return null;
            }

            // Both steps are virtual hooks; the base filter keeps every group, and the trim drops
            // groups with allocated stock.
            putawayTaskLocGroups = FilterSameSkuLotLocGroups(putawayTaskLocGroups);

            putawayTaskLocGroups = TrimAllocatedLocGroups(putawayTaskLocGroups);

            foreach (var sameSkuLot in putawayTaskLocGroups)
            {
                // GetLocGroupSeqNext also writes LocModel, so after a rejected group LocModel
                // still points at that group's candidate.
                var locGroupSeqNext = GetLocGroupSeqNext(sameSkuLot.LOC_GROUP, sameSkuLot.MIN_LOC_SEQ, sameSkuLot.MAX_LOC_SEQ);
                if (locGroupSeqNext == null)
                {
                    continue;
                }

                LocGroupSeq locSeqNext = null;
                // The direction is fixed to Behind here, so CheckLocGroupEnableByLoc always
                // receives true.
                var currentDirection = LocGroupDirection.Behind;
                locSeqNext = locGroupSeqNext.BehindLocGroupSeq;

                if (locSeqNext != null && CheckLocGroupEnableByLoc(locSeqNext.LOC, currentDirection == LocGroupDirection.Behind))
                {
                    return locSeqNext.LOC;
                }
            }
            return null;
        }

        /// <summary>
        /// 是否符合下架库位
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="direction"></param>
        /// <param name="isTwowayZone"></param>
        /// <returns></returns>
        protected virtual bool IsMatchSurplusLoc(LocGroupSeq loc, LocGroupDirection direction, bool isTwowayZone) => true;

        /// <summary>
        /// Extension point; the base version returns the list unchanged.
        /// </summary>
        protected virtual List<PutawayTaskLocGroup> FilterSameSkuLotLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            return putawayTaskLocGroups;
        }

        /// <summary>
        /// 去已经分配的
        /// </summary>
        /// <param name="putawayTaskLocGroups"></param>
        /// <returns></returns>
        protected virtual List<PutawayTaskLocGroup> TrimAllocatedLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            var locGroups = putawayTaskLocGroups.Select(n => n.LOC_GROUP).ToList();

            // Finds groups in which any location has ALLOCATED_QTY above zero. The group list is
            // bound as a list parameter of the IN clause.
            var locGroupsAlreadyAllocated = crud.SqlQuery<string>(
                @"SELECT LOC_GROUP
                FROM INV_SKU_LOC INV
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE LOC_GROUP IN @LocGroups AND INV.ALLOCATED_QTY > 0
                GROUP BY LOC_GROUP",
                new
                {
                    LocGroups = locGroups
                });

            if (locGroupsAlreadyAllocated.Count > 0)
            {
                return putawayTaskLocGroups.Where(n => !locGroupsAlreadyAllocated.Contains(n.LOC_GROUP)).ToList();
            }
            return putawayTaskLocGroups;
        }

        /// <summary>
        /// 找到与待上架库位物料相同、外协批次相同的库存、移动库存 库位组上下从小到达
        /// </summary>
        /// <returns></returns>
        protected virtual List<PutawayTaskLocGroup> GetSameSkuLotLocGroups()
        {
            // Groups stock of this owner, SKU and external lot by LOC_GROUP, over active locations
            // with status OK. MIN_LOC_SEQ and MAX_LOC_SEQ take the first element of a GROUP_CONCAT
            // sorted numerically, so the values "2", "9" and "10" give "2" and "10". FilterWhere
            // is spliced in as raw SQL and must be empty or a complete "AND ..." fragment.
            return crud.SqlQuery<PutawayTaskLocGroup>(
                $@"SELECT LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                FROM INV_LOT_LOC_LPN_CASE INV
                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE INV.OWNER_ID = @OwnerId AND INV.SKU_ID = @SkuId AND  LOT.EXTERNAL_LOT = @ExternalLot AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND INV.INV_QTY > 0 
                {putawayLocInfo.FilterWhere}                
                GROUP BY LOC_GROUP
                ORDER BY LOC_GROUP",
                new
                {
                    OwnerId = putawayLocInfo.OwnerId ?? string.Empty,
                    SkuId = putawayLocInfo.SkuId ?? string.Empty,
                    ExternalLot = putawayLocInfo.Lot.EXTERNAL_LOT ?? string.Empty
                });
        }

        /// <summary>
        /// 向前或向后一个库位
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locSeq"></param>
        /// <param name="isFront"></param>
        /// <returns></returns>
        protected virtual string GetNextLoc(string locGroup, decimal locSeq, bool isFront)
        {
            // With isFront the query wants the nearest smaller sequence, sorted DESC; otherwise it
            // wants the nearest larger one, sorted ASC. For locSeq 5 going behind, the first
            // location with a sequence above 5 wins.
            string andPtLogicalLoc = string.Empty;
            var orderFlag = "ASC";

            if (isFront)
            {
                andPtLogicalLoc = $"AND CAST(PT_LOGICAL_LOC AS DECIMAL)  < {locSeq}";
                orderFlag = "DESC";
            }
            else
            {
                andPtLogicalLoc = $"AND CAST(PT_LOGICAL_LOC AS DECIMAL)  > {locSeq}";
            }

            var skuUdf = ownerInfo.GetSkuUdf(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);

            string sortLevelSql = string.Empty;

            string locLevelWhere = string.Empty;

            // When SKU_UDF5 is "Y", level ranks before sequence. MySQL FIELD puts '3' before '1',
            // '2', '4', and gives 0 to unlisted levels, which therefore sort first. Otherwise
            // level-3 rows are excluded.
            if ("Y" == skuUdf?.SKU_UDF5)
            {
                sortLevelSql = "FIELD(LOC_LEVEL,'3','1','2','4'),";
            }
            else
            {
                locLevelWhere = " AND LOC_LEVEL != '3'";
            }

            // Returns null when no location lies beyond locSeq in the requested direction.
            return crud.SqlQuery<string>(
                $@"SELECT LOC
                        FROM location
                        WHERE LOC_GROUP = @LocGroup{locLevelWhere}
                        #AND_PT_LOGICAL_LOC#
                        ORDER BY  {sortLevelSql}CAST(PT_LOGICAL_LOC AS DECIMAL) {orderFlag}
                        LIMIT 1"
                .Replace("#AND_PT_LOGICAL_LOC#", andPtLogicalLoc),
                new
                {
                    LocGroup = locGroup ?? string.Empty
                }).FirstOrDefault();
        }

        /// <summary>
        /// 下一个库位组
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="minLocSeq"></param>
        /// <param name="maxLocSeq"></param>
        /// <returns></returns>
        protected virtual LocGroupSeqNext GetLocGroupSeqNext(string locGroup, string minLocSeq, string maxLocSeq)
        {
            // Loads every location of the group, whether active or not. They are ordered by
            // numeric sequence, with non-numeric sequences last and ties broken by text.
            var skuUdf = ownerInfo.GetSkuUdf(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);

            List<location> locations = crud.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup, false).ToList()
                .OrderBy(n => ParseLocSeq(n.PT_LOGICAL_LOC)).ThenBy(n => n.PT_LOGICAL_LOC).ToList();

            // With SKU_UDF5 set to "Y", level-3 locations move to the front and both parts keep
            // their sequence order; otherwise level 3 is dropped.
            if ("Y" == skuUdf?.SKU_UDF5)
            {
                List<location> locationLevel3 = new List<location>();
                locationLevel3.AddRange(locations.Where(w =>
               w.LOC_LEVEL == 3
                ));
                locationLevel3.AddRange(locations.Where(w =>
              w.LOC_LEVEL != 3
               ));

                locations = locationLevel3;
            }
            else
            {
                locations = locations.Where(w =>
                w.LOC_LEVEL != 3
                 ).ToList();
            }

            if (locations.Count == 0)
            {
                return null;
            }

            // With sequences 1 to 6 and maxLocSeq "4", index 3 yields the location at sequence 5;
            // maxLocSeq "6" is the last, so no successor exists. If maxLocSeq is not in the list,
            // FindIndex gives -1 and the first location is taken.
            var index = locations.FindIndex(n => n.PT_LOGICAL_LOC == maxLocSeq);
            if (index != locations.Count - 1)
            {
                // Side effect: the candidate is published as the processor's LocModel before any
                // group check.
                LocModel = locations[index + 1];
            }

            // Only BehindLocGroupSeq is filled; FrontLocGroupSeq stays null.
            return new LocGroupSeqNext
            {
                BehindLocGroupSeq = index == locations.Count - 1 ? null : new LocGroupSeq { LOC = locations[index + 1].LOC, LOC_SEQ = locations[index + 1].PT_LOGICAL_LOC }
            };
        }

        /// <summary>
        /// 找到该库位组中存在的其他外协批次的库存的最大库位
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        protected virtual string GetOtherSkuLocMaxSeqInLocGroup(string locGroup, string ownerId, string skuId, LotAttributeDTO lot)
        {
            // Highest PT_LOGICAL_LOC in the group held by stock that differs in owner, SKU or
            // external lot. MAX works on the text value. The method returns null when no such
            // stock exists.
            var values = crud.SqlQuery<string>(
                @"SELECT MAX(PT_LOGICAL_LOC)
                    FROM inv_lot_loc_lpn_case Inv
                    INNER JOIN LOCATION  l ON inv.LOC = l.LOC
                    INNER JOIN LOT_ATTRIBUTE Lot ON LOT.LOT = INV.`LOT`         
                    WHERE L.LOC_GROUP = @LocGroup AND (inv.OWNER_ID != @OwnerId OR Inv.SKU_ID != @SkuId OR  Lot.EXTERNAL_LOT != @ExternalLot)
                    AND INV.INV_QTY > 0 
                    GROUP BY LOC_GROUP
                    LIMIT 1",
                new
                {
                    LocGroup = locGroup ?? string.Empty,
                    OwnerId = ownerId ?? string.Empty,
                    SkuId = skuId ?? string.Empty,
                    ExternalLot = lot.EXTERNAL_LOT ?? string.Empty
                });

            if (values.Count == 0)
            {
                return null;
            }
            return values.First();
        }

        /// <summary>
        /// 找到库位组中有物料的
        /// </summary>
        /// <param name="zoneIds"></param>
        /// <returns></returns>
        protected virtual List<string> GetLocGroupHasInventory(params string[] zoneIds)
        {
            // Returns the groups in the given columns that either hold stock with INV_QTY above
            // zero or are the target of a move in status 10. UNION removes duplicate group names.
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            //找到库位组中有物料的
            var sql =
                $@"SELECT L.LOC_GROUP
                FROM INV_SKU_LOC INV
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') {putawayLocInfo.FilterWhere}
                GROUP BY L.LOC_GROUP";

            //找到库位组中有移动的
            var sql2 = $@"SELECT L.LOC_GROUP
                FROM INV_MOVE_PICK_DETAIL MOVE
                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                WHERE MOVE_STATUS_SC = 10 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') {putawayLocInfo.FilterWhere}";

            return crud.SqlQuery(sql + " UNION " + sql2);
        }

        /// <summary>
        /// 找到库位组中有物料的
        /// </summary>
        /// <param name="zoneIds"></param>
        /// <returns></returns>
        protected virtual List<LocGroupSkuExternalLot> GetLocGroupSkuExternalLotHasInventory(params string[] zoneIds)
        {
            // One row per group, owner, SKU and external lot, taken from on-hand stock and from
            // status-10 moves. It uses the same min and max sequence trick as
            // GetSameSkuLotLocGroups. UNION only merges identical rows, so one key can appear
            // twice with different sequences.
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            //找到库位组中有物料的
            var sql =
                $@"SELECT L.LOC_GROUP,INV.OWNER_ID,INV.SKU_ID,LOT.EXTERNAL_LOT,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ
                FROM INV_LOT_LOC_LPN_CASE INV
                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE INV.INV_QTY > 0 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'AND L.`COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') {putawayLocInfo.FilterWhere}
                GROUP BY L.LOC_GROUP,INV.OWNER_ID,INV.SKU_ID,LOT.EXTERNAL_LOT";

            //找到库位组中有移动的
            var sql2 = $@"SELECT L.LOC_GROUP,MOVE.OWNER_ID,MOVE.SKU_ID,LOT.EXTERNAL_LOT,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ
                FROM INV_MOVE_PICK_DETAIL MOVE
                INNER JOIN LOT_ATTRIBUTE LOT ON MOVE.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC
                WHERE MOVE_STATUS_SC = 10 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.`COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') {putawayLocInfo.FilterWhere}
                GROUP BY L.LOC_GROUP,MOVE.OWNER_ID,MOVE.SKU_ID,LOT.EXTERNAL_LOT";

            return crud.SqlQuery<LocGroupSkuExternalLot>(sql + " UNION " + sql2);
        }

        /// <summary>
        /// 找到空的库位组的一个库位
        /// </summary>
        /// <param name="locGroupsHasInv"></param>
        /// <param name="isStartByPutawayQty"></param>
        /// <param name="zoneIds"></param>
        /// <returns></returns>
        protected virtual location GetFirstLocInEmptyLocGroup(List<string> locGroupsHasInv, decimal putawayQty, bool isStartByPutawayQty, string sort = "", params string[] zoneIds)
        {
            // Returns the first active, OK location in the given columns whose group appears in
            // neither the stock nor the move lists. Results are ordered by optional level rank,
            // then X_COORD in the given direction, then LOC_GROUP and PT_LOGICAL_LOC.
            var skuUdf = ownerInfo.GetSkuUdf(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);

            string andLocGroup = string.Empty;//避开有产品的库位组
            string pickRecommendLot = string.Empty;
            string locLevelWhere = string.Empty;

            // The NOT IN clause is added only when at least one group must be avoided.
            if (locGroupsHasInv.Count > 0)
            {
                andLocGroup = @"AND LOC_GROUP NOT IN @LocGroupsHasInv";
            }
            if ("Y" == skuUdf?.SKU_UDF5)
            {
                pickRecommendLot = "FIELD(LOC_LEVEL,'3','1','2','4'),";
            }
            else
            {
                locLevelWhere = " AND LOC_LEVEL != '3'";
            }


            var locItem = crud.SqlQuery<location>(
                $@"SELECT *
                        FROM location L
                        WHERE IS_ACTIVE = 'Y' AND `STATUS` = 'OK' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}') 
                        #AND_LOC_GROUP# {locLevelWhere} {putawayLocInfo.FilterWhere}
                        ORDER BY {pickRecommendLot}X_COORD {sort},LOC_GROUP,PT_LOGICAL_LOC
                        LIMIT 1"
                .Replace("#AND_LOC_GROUP#", andLocGroup),
                new
                {
                    LocGroupsHasInv = locGroupsHasInv
                }).FirstOrDefault();

            // When the group check is enabled and fails, the method returns null instead of trying
            // the next location, so the calculator reports nothing for this zone.
            if (locItem != null && _isCheckLocGroupEnableByLoc && !CheckLocGroupEnableByLoc(locItem.LOC, true))
            {
                return null;
            }

            return locItem;
        }

        /// <summary>
        /// Non-numeric sequences become decimal.MaxValue, so for example "A1" sorts after every
        /// numeric sequence.
        /// </summary>
        private static decimal ParseLocSeq(string seq)
        {
            return decimal.TryParse(seq, out var v) ? v : decimal.MaxValue;
        }

        private static bool IsTwowayZone(PutawayTaskLocGroup locGroup)
        {
            // A group is twoway when its minimum COLUMN equals the twoway zone id.
            return locGroup.ZONE == LocationZone.TwowayZoneId;
        }

        /// <summary>
        /// 停用的库位组, 对应库位库存不足不检查
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="isFront"></param>
        /// <returns></returns>
        protected virtual bool CheckLocGroupEnableByLoc(string loc, bool isFront)
        {
            // Returns false for an empty or unknown location. It also returns false when any
            // location sharing its group and column is inactive or not OK; only then does it
            // return true.
            if (string.IsNullOrEmpty(loc))
            {
                return false;
            }

            var locModel = cacheLocInfo.GetLoc(loc);
            if (locModel != null)
            {

                if (crud.GetQueryableByQuery<location>(n => n.LOC_GROUP == locModel.LOC_GROUP && n.COLUMN == locModel.COLUMN, false)
                .OrderBy(n => n.PT_LOGICAL_LOC).ToList().Any(x => x.IS_ACTIVE != "Y" || x.STATUS != "OK"))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the locations whose group is among the rows' groups and whose sequence is among
        /// the rows' max sequences. Because this is a cross match, extra rows may load, and
        /// GetLocation picks the exact pair. Empty input keeps the previous cache.
        /// </summary>
        private void AddAllOneSkuExternalLotMaxLocs(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups)
        {
            if (oneSkuExternalLotLocGroups == null || oneSkuExternalLotLocGroups.Count == 0)
            {
                return;
            }

            var locGroups = oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP);
            var locSeqs = oneSkuExternalLotLocGroups.Select(n => n.MAX_LOC_SEQ);

            oneSkuExternalLotMaxLocs = crud.GetByQuery<location>(n => locGroups.Contains(n.LOC_GROUP) && locSeqs.Contains(n.PT_LOGICAL_LOC));
        }

        /// <summary>
        /// Reads from the cached max locations first and queries the database only on a miss.
        /// </summary>
        protected virtual location GetLocation(string locGroup, string ptLogicalLoc)
        {
            if (oneSkuExternalLotMaxLocs != null)
            {
                var locItem = oneSkuExternalLotMaxLocs.FirstOrDefault(n => n.LOC_GROUP == locGroup && n.PT_LOGICAL_LOC == ptLogicalLoc);
                if (locItem != null)
                {
                    return locItem;
                }
            }

            return crud.Get<location>(n => n.LOC_GROUP == locGroup && n.PT_LOGICAL_LOC == ptLogicalLoc, false);
        }

        /// <summary>
        /// Result of GetLocGroupSeqNext; only BehindLocGroupSeq is ever set here.
        /// </summary>
        protected class LocGroupSeqNext
        {
            public LocGroupSeq FrontLocGroupSeq { get; set; }

            public LocGroupSeq BehindLocGroupSeq { get; set; }
        }

        /// <summary>
        /// Free span next to one lot's occupied range. It serves as a dictionary key by reference,
        /// since Equals is not overridden. MinSeq is the sequence that GetNextLoc searches from.
        /// </summary>
        protected class LocSeqEdge
        {
            public string LOC_GROUP { get; set; }

            public decimal MinSeq { get; set; }

            public decimal MaxSeq { get; set; }

            public string MIN_PT_LOGICAL_LOC { get; set; }

            public string MAX_PT_LOGICAL_LOC { get; set; }
        }

        protected class LocGroupSeqEdge
        {
            public LocGroupSeq MinLocGroupSeq { get; set; }
            public LocGroupSeq MaxLocGroupSeq { get; set; }
        }

        /// <summary>
        /// A location code paired with its PT_LOGICAL_LOC text.
        /// </summary>
        protected class LocGroupSeq
        {
            public string LOC_SEQ { get; set; }
            public string LOC { get; set; }
            public decimal Seq { get; set; }
        }

        /// <summary>
        /// Front means a search toward smaller sequences and Behind toward larger ones, matching
        /// GetNextLoc's isFront.
        /// </summary>
        protected enum LocGroupDirection
        {
            [Description("向前")]
            Front,
            [Description("向后")]
            Behind
        }

        /// <summary>
        /// Row shape returned by GetSameSkuLotLocGroups; properties map to the SQL column aliases.
        /// </summary>
        protected class PutawayTaskLocGroup
        {
            public string MIN_LOC_SEQ { get; set; }
            public string MAX_LOC_SEQ { get; set; }
            public decimal Floor { get; set; }
            public string ZONE { get; set; }
            public string LOC_GROUP { get; set; }
        }

        /// <summary>
        /// Keeps which calculators it has handed out, so each is returned once per builder.
        /// </summary>
        public class CalcPutawayLocZoneBuilder
        {
            private IWmsWorkContext unity;
            private CalcPutawayLocSignleZone signleZone;
            private CalcPutawayLocTwowayZone twowayZone;
            private CalcPutawayLocProcessor parent;

            protected CalcPutawayLocZoneBuilder() { }

            public CalcPutawayLocZoneBuilder(CalcPutawayLocProcessor parent, IWmsWorkContext unity)
            {
                this.unity = unity;
                this.parent = parent;
            }

            /// <summary>
            /// The single zone comes first only when the LPN count is at most 15; the twoway zone
            /// and then the remaining single zone follow, and null ends the sequence.
            /// </summary>
            public virtual CalcPutawayLocZoneAbstrator GetPutawayLocZone(decimal putawayQty)
            {
                if (putawayQty <= CalcPutawayLocSignleZone.MaxQty && signleZone == null)
                {
                    signleZone = new CalcPutawayLocSignleZone(parent, unity);
                    return signleZone;
                }

                if (twowayZone == null)
                {
                    twowayZone = new CalcPutawayLocTwowayZone(parent, unity);
                    return twowayZone;
                }

                if (signleZone == null)
                {
                    signleZone = new CalcPutawayLocSignleZone(parent, unity);
                    return signleZone;
                }

                return null;
            }
        }

        /// <summary>
        /// Row shape of GetLocGroupSkuExternalLotHasInventory: one group's sequence range for one
        /// owner, SKU and external lot.
        /// </summary>
        public class LocGroupSkuExternalLot
        {
            public string MIN_LOC_SEQ { get; set; }
            public string MAX_LOC_SEQ { get; set; }

            public string LOC_GROUP { get; set; }

            public string OWNER_ID { get; set; }

            public string SKU_ID { get; set; }

            public string EXTERNAL_LOT { get; set; }
        }

        public class MinMaxValue
        {
            public decimal MinValue { get; set; }

            public decimal MaxValue { get; set; }
        }

        /// <summary>
        /// Base for the zone calculators: each gets the owning processor for queries and shared
        /// state and exposes the location it found.
        /// </summary>
        public abstract class CalcPutawayLocZoneAbstrator
        {
            protected IWmsWorkContext unity;

            protected CalcPutawayLocProcessor parent;

            protected abstract decimal MaxZoneQty { get; }

            public abstract string Calc(decimal putawayQty);

            /// <summary>
            /// Public wrapper that Exceute calls; it delegates to the zone-specific Calc.
            /// </summary>
            public string CalcPutawayLoc(decimal putawayQty)
            {
                return Calc(putawayQty);
            }

            /// <summary>
            /// Read by Exceute after every attempt to fill the processor's LocModel.
            /// </summary>
            public location LocModel { get; set; }

            public CalcPutawayLocZoneAbstrator(CalcPutawayLocProcessor parent, IWmsWorkContext unity)
            {
                this.unity = unity;
                this.parent = parent;
            }

            /// <summary>
            /// Both values are zeroed first. "3" and "12" give 3 and 12; a non-numeric min gives 0
            /// and 0; a non-numeric max keeps the min and leaves max at 0.
            /// </summary>
            protected void SetMinMaxValue(MinMaxValue val, string minValue, string maxValue)
            {

                val.MinValue = 0;
                val.MaxValue = 0;
                decimal v = default(decimal);

                if (!decimal.TryParse(minValue, out v))
                {
                    return;
                }
                val.MinValue = v;

                if (!decimal.TryParse(maxValue, out v))
                {
                    return;
                }
                val.MaxValue = v;
            }
        }

        /// <summary>
        /// Searches columns "1" and "3" for the first location in a group with neither stock nor
        /// incoming moves.
        /// </summary>
        public class CalcPutawayLocSignleZone : CalcPutawayLocZoneAbstrator
        {
            /// <summary>
            /// When true, candidate locations are ordered by X_COORD descending instead of
            /// ascending.
            /// </summary>
            protected bool isMore;

            public CalcPutawayLocSignleZone(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity) { }

            protected override decimal MaxZoneQty => MaxQty;

            public override string Calc(decimal putawayQty)
            {
                var locGroupsHasInv = parent.GetLocGroupHasInventory(LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);

                var emptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, false, isMore ? "desc" : string.Empty, LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);
                // LocModel is set even when no location was found, in which case it is null.
                LocModel = emptyLocGroupLocation;
                return emptyLocGroupLocation?.LOC;
            }

            /// <summary>
            /// LPN count at or below which the builder tries this zone first.
            /// </summary>
            public const decimal MaxQty = 15;
        }

        /// <summary>
        /// Handles column "2". Besides the empty-group search it offers edge searches that place
        /// stock next to another lot's occupied range, using the half-zone split at sequence 14.
        /// </summary>
        public class CalcPutawayLocTwowayZone : CalcPutawayLocZoneAbstrator
        {
            /// <summary>
            /// Both maps are filled by GetPutawayQtyLocSeqEdges and keyed by the same LocSeqEdge
            /// objects.
            /// </summary>
            private Dictionary<LocSeqEdge, LocGroupDirection> locSeqEdgesMayDirect;
            private Dictionary<LocSeqEdge, decimal> locSeqEdgesDic;

            public CalcPutawayLocTwowayZone(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity) { }

            protected override decimal MaxZoneQty => MaxQty;

            /// <summary>
            /// Half of 28 rounded up, which is 14.
            /// </summary>
            private decimal HalfZoneQty => GetHalfQty(MaxZoneQty);

            /// <summary>
            /// True for sequences up to 14: 14 is left, 15 is right.
            /// </summary>
            public static bool IsLeftHalf(decimal qty)
            {
                return qty <= GetHalfQty(MaxQty);
            }

            public static decimal GetHalfZoneQty()
            {
                return GetHalfQty(MaxQty);
            }

            private static decimal GetHalfQty(decimal qty)
            {
                return Math.Ceiling(qty / 2);
            }

            /// <summary>
            /// Avoids every column-2 group that holds any stock or incoming move. It takes the
            /// first location of an empty group and flags HalfFlag when that location is in the
            /// right half.
            /// </summary>
            public override string Calc(decimal putawayQty)
            {
                var zoneIds = new[] { LocationZone.TwowayZoneId };

                string loc = null;
                location emptyLocGroupLocation = null;

                var oneSkuExternalLotLocGroups = parent.GetLocGroupSkuExternalLotHasInventory(zoneIds);

                var locGroupsHasInv = oneSkuExternalLotLocGroups.GroupBy(n => n.LOC_GROUP).Where(n => n.Count() == 1).Select(n => n.First()).ToList();

                emptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP).Distinct().ToList(), putawayQty, true, string.Empty, zoneIds);
                LocModel = emptyLocGroupLocation;

                if (emptyLocGroupLocation != null)
                {
                    // Only a found location can set HalfFlag; otherwise it stays null from Reset.
                    SetHalfFlag(emptyLocGroupLocation);

                    loc = emptyLocGroupLocation.LOC;
                }

                return loc;
            }

            /// <summary>
            /// Convert.ToDecimal throws on a non-numeric PT_LOGICAL_LOC. Sequence "20" exceeds 14
            /// and sets HalfFlag to 1; "7" leaves it unchanged.
            /// </summary>
            protected void SetHalfFlag(location emptyLocGroupLocation)
            {
                int addQty = 1;

                if (!IsLeftHalf(Convert.ToDecimal(emptyLocGroupLocation.PT_LOGICAL_LOC)))
                {
                    parent.HalfFlag = addQty;
                }
            }

            /// <summary>
            /// Tries the edges whose free span covers the quantity, tightest first. It returns the
            /// first neighbouring location that passes both checks.
            /// </summary>
            protected string GetMorethanOrEqualPutawayQtyLoc(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty)
            {
                foreach (var locSeqEdge in GetPutawayQtyLocSeqEdges(oneSkuExternalLotLocGroups, putawayQty, true))
                {
                    // locSeqEdgesDic is only stored by the isMorethan branch, which runs just
                    // above through this call.
                    var diff = locSeqEdgesDic[locSeqEdge];
                    // Extra room shifts the search start so the new stock lands against the far
                    // end. Behind edge MinSeq 10, span 18, quantity 5: the surplus is 13, so the
                    // search starts above 23. Front edge MinSeq 20, span 19: the surplus is 14, so
                    // the search starts below 6. The edge objects are changed in place.
                    if (diff > putawayQty)
                    {
                        var surplusQty = diff - putawayQty;
                        if (locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Behind)
                        {
                            if (locSeqEdge.MinSeq > 0)
                            {
                                locSeqEdge.MinSeq = locSeqEdge.MinSeq + surplusQty;
                            }
                            else
                            {
                                locSeqEdge.MaxSeq = locSeqEdge.MaxSeq + surplusQty;
                            }
                        }
                        else
                        {
                            if (locSeqEdge.MinSeq > 0)
                            {
                                locSeqEdge.MinSeq = locSeqEdge.MinSeq - surplusQty;
                            }
                            else
                            {
                                locSeqEdge.MaxSeq = locSeqEdge.MaxSeq - surplusQty;
                            }
                        }
                    }

                    var loc = parent.GetNextLoc(
                        locSeqEdge.LOC_GROUP,
                        locSeqEdge.MinSeq > 0 ? locSeqEdge.MinSeq : locSeqEdge.MaxSeq,
                        locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front);

                    if (!string.IsNullOrEmpty(loc))
                    {
                        if (parent.IsMatchSurplusLoc(new LocGroupSeq { LOC = loc }, locSeqEdgesMayDirect[locSeqEdge], true)
                            && parent.CheckLocGroupEnableByLoc(loc, locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front))
                        {
                            return loc;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Tries edges whose span is smaller than the quantity, largest first. The first
            /// location found is returned or, if its group fails the check, null is returned
            /// without trying other edges.
            /// </summary>
            protected string GetLessthanPutawayQtyLoc(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty)
            {
                foreach (var locSeqEdge in GetPutawayQtyLocSeqEdges(oneSkuExternalLotLocGroups, putawayQty, false))
                {
                    var loc = parent.GetNextLoc(
                        locSeqEdge.LOC_GROUP,
                        locSeqEdge.MinSeq > 0 ? locSeqEdge.MinSeq : locSeqEdge.MaxSeq,
                        locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front);

                    if (!string.IsNullOrEmpty(loc))
                    {
                        if (!parent.CheckLocGroupEnableByLoc(loc, locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front))
                        {
                            return null;
                        }

                        return loc;
                    }
                }
                return null;
            }

            /// <summary>
            /// Builds one edge per lot row and records its direction and free span. It then returns
            /// the edges that can hold the quantity, ascending by span, or those that cannot,
            /// descending by span.
            /// </summary>
            private List<LocSeqEdge> GetPutawayQtyLocSeqEdges(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty, bool isMorethan)
            {
                if (oneSkuExternalLotLocGroups.Count > 0)
                {
                    var val = new MinMaxValue();
                    var locSeqEdgesDic = new Dictionary<LocSeqEdge, decimal>();
                    // Refreshes the location cache that GetLocation reads in the right-half branch
                    // below.
                    parent.AddAllOneSkuExternalLotMaxLocs(oneSkuExternalLotLocGroups);

                    locSeqEdgesMayDirect = new Dictionary<LocSeqEdge, LocGroupDirection>();

                    //找外协批次、sku相同的库存库位组边界
                    foreach (var oneSkuExternalLotLocGroup in oneSkuExternalLotLocGroups)
                    {
                        var direction = LocGroupDirection.Behind;
                        LocSeqEdge locSeqEdge = null;
                        decimal diff = default(decimal);

                        // When IsValidSameSkuLot is set, rows of the lot being put away are
                        // ignored, so only other lots produce edges.
                        if (parent.IsValidSameSkuLot &&
                            oneSkuExternalLotLocGroup.OWNER_ID == parent.putawayLocInfo.OwnerId &&
                            oneSkuExternalLotLocGroup.SKU_ID == parent.putawayLocInfo.SkuId &&
                            oneSkuExternalLotLocGroup.EXTERNAL_LOT == parent.putawayLocInfo.Lot.EXTERNAL_LOT)
                        {
                            continue;
                        }

                        SetMinMaxValue(val, oneSkuExternalLotLocGroup.MIN_LOC_SEQ, oneSkuExternalLotLocGroup.MAX_LOC_SEQ);

                        // A range from 1 to 28 leaves no room on either side.
                        if (val.MinValue == 1 && val.MaxValue == MaxZoneQty)
                        {
                            continue;
                        }

                        // A range ending at or below 14, such as 3 to 10, opens behind from 10
                        // with span 18. A right-half range whose max location has Y_COORD 1 also
                        // opens behind. Otherwise, as with 16 to 25, it opens in front from 16
                        // with span 15.
                        if (IsLeftHalf(val.MaxValue))
                        {
                            diff = MaxZoneQty - val.MaxValue;
                            locSeqEdge = new LocSeqEdge { LOC_GROUP = oneSkuExternalLotLocGroup.LOC_GROUP, MinSeq = val.MaxValue };
                        }
                        else if (parent.GetLocation(oneSkuExternalLotLocGroup.LOC_GROUP, oneSkuExternalLotLocGroup.MAX_LOC_SEQ).Y_COORD == 1)
                        {
                            diff = MaxZoneQty - val.MaxValue;
                            locSeqEdge = new LocSeqEdge { LOC_GROUP = oneSkuExternalLotLocGroup.LOC_GROUP, MinSeq = val.MaxValue };
                        }
                        else //右半库
                        {
                            direction = LocGroupDirection.Front;
                            diff = val.MinValue - 1;
                            locSeqEdge = new LocSeqEdge { LOC_GROUP = oneSkuExternalLotLocGroup.LOC_GROUP, MinSeq = val.MinValue };
                        }

                        if (locSeqEdge != null)
                        {
                            // Each edge is a new object, so a group with several lots adds several
                            // keys without collisions.
                            locSeqEdgesMayDirect.Add(locSeqEdge, direction);
                            locSeqEdgesDic.Add(locSeqEdge, diff);
                        }
                    }

                    // Ties in span are broken by LOC_GROUP in ascending order in both branches.
                    if (isMorethan)
                    {
                        this.locSeqEdgesDic = locSeqEdgesDic;
                        return locSeqEdgesDic.Where(n => n.Value >= putawayQty).OrderBy(n => n.Value).ThenBy(n => n.Key.LOC_GROUP).Select(n => n.Key).ToList();
                    }
                    return locSeqEdgesDic.Where(n => n.Value < putawayQty).OrderByDescending(n => n.Value).ThenBy(n => n.Key.LOC_GROUP).Select(n => n.Key).ToList();
                }
                return new List<LocSeqEdge>();
            }
            /// <summary>
            /// Sequence span of a full twoway group and the base of the half split.
            /// </summary>
            public const decimal MaxQty = 28;
        }

        /// <summary>
        /// Same search as the single-zone calculator but leaves LocModel untouched.
        /// </summary>
        public class CalcPutawayLocSignleZoneMatchSurplusLoc : CalcPutawayLocSignleZone
        {
            public CalcPutawayLocSignleZoneMatchSurplusLoc(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity) { }

            public override string Calc(decimal putawayQty)
            {
                var locGroupsHasInv = parent.GetLocGroupHasInventory(LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);

                var emptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, false, isMore ? "desc" : string.Empty, LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);
                return emptyLocGroupLocation?.LOC;
            }
        }

        /// <summary>
        /// Same empty-group search as the twoway calculator, but HalfFlag is set to 1 on every
        /// call, even when no location is found.
        /// </summary>
        public class CalcPutawayLocTwowayZoneMatchSurplusLoc : CalcPutawayLocTwowayZone
        {
            public CalcPutawayLocTwowayZoneMatchSurplusLoc(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity) { }

            public override string Calc(decimal putawayQty)
            {
                var zoneIds = new[] { LocationZone.TwowayZoneId };

                var oneSkuExternalLotLocGroups = parent.GetLocGroupSkuExternalLotHasInventory(zoneIds);

                var locGroupsHasInv = oneSkuExternalLotLocGroups.GroupBy(n => n.LOC_GROUP).Where(n => n.Count() == 1).Select(n => n.First()).ToList();

                var loc = parent.GetFirstLocInEmptyLocGroup(oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP).Distinct().ToList(), putawayQty, true, string.Empty, zoneIds)?.LOC;

                const int addQty = 1;
                parent.HalfFlag = addQty;
                return loc;
            }
        }

        /// <summary>
        /// Options for which sequence direction a twoway search may use.
        /// </summary>
        protected enum TwowayRestrict
        {
            All,
            OnlyPTSmallDirection,
            OnlyPTBigDirection
        }

        /// <summary>
        /// Cache filled by AddAllOneSkuExternalLotMaxLocs; Reset does not clear it, so it persists
        /// across calls on the same processor.
        /// </summary>
        private List<location> oneSkuExternalLotMaxLocs;
        private TwowayRestrict twowayRestrict;

        /// <summary>
        /// Values compared against location COLUMN in both the SQL and the LINQ filters.
        /// </summary>
        public static class LocationZone
        {
            public const string TwowayZoneId = "2";
            public const string SignleZoneId1 = "1";
            public const string SignleZoneId2 = "3";
        }
    }
}
