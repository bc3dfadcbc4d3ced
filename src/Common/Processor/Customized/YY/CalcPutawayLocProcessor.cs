/*
 * Picks a put-away location for one receipt line. It first looks for a slot next to existing stock
 * of the same owner, SKU and external lot, then falls back to zone strategies that fill empty or
 * partly used location groups. SetReceiptInfo registers the receipt, line and quantity in the
 * shared related-data cache, and Exceute then validates the request, clears Loc and HalfFlag and
 * tries GetPutawayTaskLoc. If that finds nothing, CalcLpnCount turns the quantity into an LPN
 * count, and CalcPutawayLocZoneBuilder hands out at most one single-direction and one two-way
 * calculator. Each calculator queries locations through the parent's SQL helpers and reads the
 * request from the parent. The answer comes back through Loc and HalfFlag.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Runtime.Cache.Provider;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Resource_C = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    /// <summary>
    /// 计算上架库位
    /// </summary>
    public partial class CalcPutawayLocProcessor : IRequestProcessor<PutawayLocInfo>
    {
        /// <summary>
        /// Both come from relatedData, so they only reflect the order and line that SetReceiptInfo
        /// registered on the shared cache.
        /// </summary>
        public receipt Receipt => relatedData.GetOrder();

        public receipt_detail Detail => relatedData.GetDetail();

        /// <summary>
        /// Kept so the zone builder and every zone calculator it creates work against the same work
        /// context.
        /// </summary>
        protected IWmsWorkContext unity;

        private CrudRepositoryBase crud;

        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Resolved as CacheReceiptRelatedData; holds the order id, line id and put-away quantity
        /// set by SetReceiptInfo, which CalcLpnCount and the existence checks read.
        /// </summary>
        private ReceiptRelatedData relatedData;

        /// <summary>
        /// Replaced at the start of each Exceute call and read by every query helper and by the
        /// zone calculators through their parent reference.
        /// </summary>
        protected PutawayLocInfo putawayLocInfo;

        /// <summary>
        /// All collaborators are resolved once here, so one processor instance reuses the same
        /// repository and caches across calls.
        /// </summary>
        public CalcPutawayLocProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            // Supplies SKU master data and SKU rules; every location query filters LOC_CATEGORY_SC
            // on the rule's SKU_GROUP1.
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
        }

        /// <summary>
        /// Location cache filled by AddAllOneSkuExternalLotMaxLocs and read first by GetLocation;
        /// stays null until a two-way gap calculation has rows.
        /// </summary>
        private List<location> oneSkuExternalLotMaxLocs;

        private TwowayRestrict twowayRestrict;

        protected TwowayRestrict TwowayRestrict1 { get => twowayRestrict; set => twowayRestrict = value; }
        protected CacheOwnerInfo OwnerInfo { get => ownerInfo; set => ownerInfo = value; }
        protected PutawayLocInfo PutawayLocInfo { get => putawayLocInfo; set => putawayLocInfo = value; }
        protected CrudRepositoryBase Crud { get => crud; set => crud = value; }

        /// <summary>
        /// Result of the last Exceute; null when no location was found or the LPN count was not
        /// positive.
        /// </summary>
        public string Loc { get; private set; }
        /// <summary>
        /// Set to 1 only by the two-way zone when the chosen location's PT_LOGICAL_LOC lies past
        /// the half point; otherwise null after Reset.
        /// </summary>
        public decimal? HalfFlag { get; protected set; }
        /// <summary>
        /// 同库位组同sku同批次的库位库存优先（默认true）
        /// </summary>
        public bool IsValidSameSkuLot { get; set; } = true;

        /// <summary>
        /// 设置入库单信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="putawayQty">入库单上架失败数量</param>
        public void SetReceiptInfo(string receiptId, decimal lineId, decimal putawayQty)
        {
            // Must run before Exceute, because CalcLpnCount reads the order, the detail and
            // PutawayQty from these registrations.
            relatedData.Register(receiptId);
            relatedData.RegisterDetail(lineId);
            relatedData.SetPutawayQty(putawayQty);
        }

        /// <summary>
        /// 存储频率
        /// </summary>
        /// <param name="sku"></param>
        private void CheckStorageRate(sku sku)
        {
            // Rejects null, zero and negative rates, which also keeps the division in CalcLpnCount
            // from dividing by zero.
            if (sku.STORAGE_RATE == null || sku.STORAGE_RATE <= 0)
                throw new BusinessException(String.Format(Resource_C.R("Processor_Customized_Jalvovik_000003"), Resource_C.R("STORAGE_RATE"), sku.STORAGE_RATE));
        }

        private void CheckExistReceiptDetail()
        {
            if (Detail == null)
                throw new BusinessException(String.Format(Resource_C.R("Processor_Customized_Jalvovik_000004"), Resource_C.R("RECEIPT_ID"), relatedData.OrderId, Resource_C.R("LINE_ID"), relatedData.LineId));
        }

        private void CheckExistReceipt()
        {
            if (Receipt == null)
                throw new BusinessException(String.Format(Resource_C.R("Processor_Customized_Jalvovik_000005"), Resource_C.R("RECEIPT_ID"), relatedData.OrderId));
        }

        /// <summary>
        /// 上架LPN数: 上架数量 / 货品存储频率(STORAGE_RATE), 向上取整
        /// </summary>
        protected virtual decimal CalcLpnCount()
        {
            // The order and line are checked only here, so a request answered by the neighbour
            // search never reaches these checks.
            CheckExistReceipt();
            CheckExistReceiptDetail();
            var sku = ownerInfo.GetSku(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            CheckStorageRate(sku);
            // Partial LPNs round up: a quantity of 50 with STORAGE_RATE 8 gives 6.25, so 7 LPNs.
            return Math.Ceiling(relatedData.PutawayQty / sku.STORAGE_RATE.Value);
        }

        /// <summary>
        /// Validates the request, tries a slot adjacent to matching stock, and only then runs the
        /// zone strategies in the order the builder chooses. Lot must be non-null because several
        /// queries read Lot.EXTERNAL_LOT.
        /// </summary>
        public void Exceute(PutawayLocInfo putawayLocInfo)
        {
            if (putawayLocInfo == null)
                throw new ArgumentNullException("putawayLocInfo");
            if (putawayLocInfo.Lot == null)
                throw new ArgumentNullException("putawayLocInfo.Lot");
            if (string.IsNullOrEmpty(putawayLocInfo.OwnerId))
                throw new ArgumentNullException("putawayLocInfo.OwnerId");
            if (string.IsNullOrEmpty(putawayLocInfo.SkuId))
                throw new ArgumentNullException("putawayLocInfo.SkuId");

            // Clearing Loc and HalfFlag first keeps values from a previous call out of this
            // result.
            Reset();
            // Stored before any query because GetPutawayTaskLoc and all helpers read OwnerId,
            // SkuId and Lot from this field.
            this.putawayLocInfo = putawayLocInfo;

            //计算上架库位           
            Loc = GetPutawayTaskLoc();

            //已分配库位
            if (!string.IsNullOrEmpty(Loc))
                return;
            // A non-positive count returns with Loc null; since the rate is already known to be
            // positive, this happens only for a zero or negative PutawayQty.
            decimal putawayQty = CalcLpnCount();
            if (putawayQty <= 0)
                return;
            var putawayLocZoneBuilder = GetPutawayLocZoneBuilder();

            // Each pass takes the next calculator from the builder, which gives each zone type at
            // most once, so the loop runs at most twice and ends with Loc null when both fail.
            do
            {
                var putawayLocZone = putawayLocZoneBuilder.GetPutawayLocZone(putawayQty);
                if (putawayLocZone == null)
                {
                    break;
                }
                Loc = putawayLocZone.CalcPutawayLoc(putawayQty);
            } while (string.IsNullOrEmpty(Loc));
        }

        /// <summary>
        /// 获取库位组上架库位构建器
        /// </summary>
        /// <returns></returns>
        protected virtual CalcPutawayLocZoneBuilder GetPutawayLocZoneBuilder()
        {
            // Virtual so a derived processor can supply a different builder and zone order.
            return new CalcPutawayLocZoneBuilder(this, unity);
        }

        private void Reset()
        {
            Loc = null;
            HalfFlag = null;
        }

        /// <summary>
        /// 同库位组同货品同批次的相邻库位
        /// </summary>
        /// <returns></returns>
        private string GetPutawayTaskLoc()
        {
            // Only groups already holding this owner, SKU and external lot are candidates; the
            // neighbour search never picks a slot in a group without such stock.
            var locGroups = GetSameSkuLotLocGroups();
            if (locGroups.Count == 0)
                return null;

            locGroups = FilterSameSkuLotLocGroups(locGroups);
            // Groups where any location has allocated inventory are dropped before searching.
            locGroups = TrimAllocatedLocGroups(locGroups);

            foreach (var locGroup in locGroups)
            {
                // Neighbours are the slot before the lowest and the slot after the highest
                // sequence of the matching stock; a group with no locations is skipped.
                var locGroupSeqNext = GetLocGroupSeqNext(locGroup.LOC_GROUP, locGroup.MIN_LOC_SEQ, locGroup.MAX_LOC_SEQ);
                if (locGroupSeqNext == null)
                    continue;

                LocGroupSeq nextLocGroupSeq = null;
                var direction = LocGroupDirection.Front;
                bool isTwowayZone = IsTwowayZone(locGroup);
                if (isTwowayZone)
                {
                    // In a two-way group the side depends on other stock. With no other owner, SKU
                    // or lot here, or with ours ending below theirs, take the slot before our
                    // lowest sequence. Example: ours 5..9 and others' max 20, so 9 < 20 and the
                    // slot before 5 is taken; with others' max 3 it is the slot after 9.
                    string otherSkuMaxSeq = GetOtherSkuLocMaxSeqInLocGroup(locGroup.LOC_GROUP, putawayLocInfo.OwnerId, putawayLocInfo.SkuId, putawayLocInfo.Lot);
                    if (string.IsNullOrEmpty(otherSkuMaxSeq) || Convert.ToDecimal(locGroup.MAX_LOC_SEQ) < Convert.ToDecimal(otherSkuMaxSeq))
                    {
                        nextLocGroupSeq = locGroupSeqNext.FrontLocGroupSeq;
                        direction = LocGroupDirection.Front;
                    }
                    else
                    {
                        nextLocGroupSeq = locGroupSeqNext.BehindLocGroupSeq;
                        direction = LocGroupDirection.Behind;
                    }
                }
                else
                {
                    // Single-direction groups always extend behind the highest matching sequence.
                    nextLocGroupSeq = locGroupSeqNext.BehindLocGroupSeq;
                    direction = LocGroupDirection.Behind;
                }

                // The first group with a usable neighbour decides. A neighbour whose group has any
                // inactive or non-OK location ends the whole search with null instead of trying
                // the next group.
                if (nextLocGroupSeq != null && IsMatchSurplusLoc(nextLocGroupSeq, direction, isTwowayZone))
                {
                    if (!CheckLocGroupEnableByLoc(nextLocGroupSeq.LOC, direction == LocGroupDirection.Front))
                        return null;
                    return nextLocGroupSeq.LOC;
                }
            }
            return null;
        }

        /// <summary>
        /// 库区组相关变量
        /// </summary>
        protected class LocGroupSeqNext
        {
            /// <summary>
            /// Null when the matching stock already starts at the group's first location.
            /// </summary>
            public LocGroupSeq FrontLocGroupSeq { get; set; }
            /// <summary>
            /// Null when the matching stock ends at the group's last location.
            /// </summary>
            public LocGroupSeq BehindLocGroupSeq { get; set; }
        }

        /// <summary>
        /// One free gap in a two-way group. MinSeq is the stock edge the gap touches; MaxSeq stays
        /// 0 as built by GetPutawayQtyLocSeqEdges and is used only when MinSeq is zero. Instances
        /// act as dictionary keys by reference, and GetMorethanOrEqualPutawayQtyLoc shifts MinSeq
        /// in place.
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
        /// GetLocGroupSeqNext fills only LOC and LOC_SEQ of this type.
        /// </summary>
        protected class LocGroupSeq
        {
            public string LOC_SEQ { get; set; }
            public string LOC { get; set; }
            public decimal Seq { get; set; }
        }

        /// <summary>
        /// 上架任务库位组
        /// </summary>
        protected class PutawayTaskLocGroup
        {
            /// <summary>
            /// MIN_LOC_SEQ and MAX_LOC_SEQ hold the PT_LOGICAL_LOC text of the numerically lowest
            /// and highest matching slots; ZONE is the group's smallest COLUMN and is compared with
            /// the LocationZone ids.
            /// </summary>
            public string MIN_LOC_SEQ { get; set; }
            public string MAX_LOC_SEQ { get; set; }
            public decimal Floor { get; set; }
            public string ZONE { get; set; }
            public string LOC_GROUP { get; set; }
        }

        /// <summary>
        /// One row per group and owner/SKU/external-lot combination, with the numeric min and max
        /// PT_LOGICAL_LOC of its stock or pending moves.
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

        /// <summary>
        /// Hands out zone calculators in a fixed order and remembers which ones it already gave, so
        /// each is tried once per Exceute.
        /// </summary>
        public class CalcPutawayLocZoneBuilder
        {
            private IWmsWorkContext unity;
            private CalcPutawayLocSignleZone signleZone;
            private CalcPutawayLocTwowayZone twowayZone;

            private CalcPutawayLocProcessor parent;

            protected CalcPutawayLocZoneBuilder()
            { }
            public CalcPutawayLocZoneBuilder(CalcPutawayLocProcessor parent, IWmsWorkContext unity)
            {
                this.unity = unity;
                this.parent = parent;
            }

            /// <summary>
            /// 获取分配库区
            /// </summary>
            /// <param name="putawayQty"></param>
            /// <returns></returns>
            public virtual CalcPutawayLocZoneAbstrator GetPutawayLocZone(decimal putawayQty)
            {
                // Up to 7 LPNs the single-direction zone goes first, then the two-way zone; above
                // 7 the two-way zone goes first. Example: a count of 5 yields single, two-way,
                // then null; a count of 12 yields two-way, single, then null.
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
        /// Runs the same query as the single-direction zone, but a count above MaxZoneQty returns
        /// null instead of searching one slot from the far end.
        /// </summary>
        public class CalcPutawayLocSignleZoneMatchSurplusLoc : CalcPutawayLocSignleZone
        {
            public CalcPutawayLocSignleZoneMatchSurplusLoc(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity)
            {
            }

            public override string Calc(decimal putawayQty)
            {
                if (putawayQty > MaxZoneQty)
                {
                    return null;
                }
                //查询不是同货品的最大序列零的库位组
                var locGroupsHasInv = parent.GetLocGroupHasInventory(LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);

                //查询与条件匹配的第一个库位
                var firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, false, sort: isMore ? "desc" : string.Empty, zoneIds: new[] { LocationZone.SignleZoneId1, LocationZone.SignleZoneId2 });
                if (firstEmptyLocGroupLocation != null)
                {
                    return firstEmptyLocGroupLocation.LOC;
                }
                return null;
            }
        }

        /// <summary>
        /// Two-way search without the too-small-gap fallback: counts above MaxZoneQty return null,
        /// a full count looks for an empty group, and a smaller count tries fitting gaps and then
        /// an empty group.
        /// </summary>
        public class CalcPutawayLocTwowayZoneMatchSurplusLoc : CalcPutawayLocTwowayZone
        {
            public CalcPutawayLocTwowayZoneMatchSurplusLoc(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity)
            {
            }

            public override string Calc(decimal putawayQty)
            {
                if (putawayQty > MaxZoneQty)
                {
                    return null;
                }

                string[] zoneIds = new[] { LocationZone.TwowayZoneId };
                string loc = null;
                location firstEmptyLocGroupLocation = null;


                if (putawayQty == MaxZoneQty)
                {
                    //查询不是同货品的最大序列零的库位组
                    var locGroupsHasInv = parent.GetLocGroupHasInventory(zoneIds);
                    //查询与条件匹配的第一个库位
                    firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, isStartByPutawayQty: true, zoneIds: zoneIds);
                    if (firstEmptyLocGroupLocation != null)
                    {
                        SetHalfFlag(firstEmptyLocGroupLocation);
                        loc = firstEmptyLocGroupLocation.LOC;
                    }
                }
                else
                {
                    var oneSkuExternalLotLocGroups = parent.GetLocGroupSkuExternalLotHasInventory(zoneIds);

                    //只做同货品单批次的库区
                    var validLocGroups = oneSkuExternalLotLocGroups.GroupBy(n => n.LOC_GROUP).Where(n => n.Count() == 1).Select(n => n.First()).ToList();

                    // Only groups with exactly one combination row are used as gaps. The count is
                    // over rows, so an inventory row and a move row for the same combination with
                    // different sequences both survive UNION and exclude that group.
                    loc = GetMorethanOrEqualPutawayQtyLoc(validLocGroups, putawayQty);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        return loc;
                    }

                    //查询与条件匹配的第一个库位
                    firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP).Distinct().ToList(), putawayQty, isStartByPutawayQty: true, zoneIds: zoneIds);
                    if (firstEmptyLocGroupLocation != null)
                    {
                        SetHalfFlag(firstEmptyLocGroupLocation);
                        loc = firstEmptyLocGroupLocation.LOC;
                    }
                }

                return loc;
            }
        }

        /// <summary>
        /// Fills empty groups in the single-direction zones. Counts above MaxQty are searched as
        /// one slot, ordered from the highest X_COORD down.
        /// </summary>
        public class CalcPutawayLocSignleZone : CalcPutawayLocZoneAbstrator
        {
            /// <summary>
            /// Once set it stays true on this instance; each Exceute builds a new builder and new
            /// calculators, so it lasts only for that call.
            /// </summary>
            protected bool isMore = false;
            public CalcPutawayLocSignleZone(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity)
            {
            }

            protected override decimal MaxZoneQty => CalcPutawayLocSignleZone.MaxQty;

            public override string Calc(decimal putawayQty)
            {
                // Example: 12 LPNs exceed 7, so the query asks for X_COORD >= 1 and sorts X_COORD
                // descending.
                if (putawayQty > MaxZoneQty)
                {
                    putawayQty = 1;
                    isMore = true;
                }
                //查询不是同货品的最大序列零的库位组
                var locGroupsHasInv = parent.GetLocGroupHasInventory(LocationZone.SignleZoneId1, LocationZone.SignleZoneId2);

                //查询与条件匹配的第一个库位
                var firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, false, sort: isMore ? "desc" : string.Empty, zoneIds: new[] { LocationZone.SignleZoneId1, LocationZone.SignleZoneId2 });
                // The location lies in a group with no stock and no pending move in either
                // single-direction zone, and its X_COORD is at least the count.
                if (firstEmptyLocGroupLocation != null)
                {
                    return firstEmptyLocGroupLocation.LOC;
                }
                return null;
            }

            /// <summary>
            /// Upper LPN count for one single-direction search, and also the builder's threshold
            /// for choosing the zone order.
            /// </summary>
            public const decimal MaxQty = 7;
        }

        /// <summary>
        /// Fills two-way groups of up to 26 slots. A full count takes an empty group. Smaller
        /// counts first fit into gaps beside groups holding a single owner/SKU/lot, then try an
        /// empty group, then take the largest gap that is too small.
        /// </summary>
        public class CalcPutawayLocTwowayZone : CalcPutawayLocZoneAbstrator
        {
            public CalcPutawayLocTwowayZone(CalcPutawayLocProcessor parent, IWmsWorkContext unity) : base(parent, unity)
            {
            }

            protected override decimal MaxZoneQty => CalcPutawayLocTwowayZone.MaxQty;

            private decimal HalfZoneQty => GetHalfQty(MaxZoneQty);

            /// <summary>
            /// The half point is ceil(26 / 2) = 13, so sequences up to 13 count as the left half
            /// and 14..26 as the right.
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
            /// Both are rebuilt by GetPutawayQtyLocSeqEdges: the side each gap grows toward, and
            /// its free slot count. locSeqEdgesDic is replaced only on the more-than-or-equal pass.
            /// </summary>
            private Dictionary<LocSeqEdge, LocGroupDirection> locSeqEdgesMayDirect;
            private Dictionary<LocSeqEdge, decimal> locSeqEdgesDic;

            public override string Calc(decimal putawayQty)
            {
                // Counts above 26 are clamped, so 30 LPNs search as a full group of 26.
                if (putawayQty > MaxZoneQty)
                {
                    putawayQty = MaxZoneQty;
                }

                string[] zoneIds = new[] { LocationZone.TwowayZoneId };
                string loc = null;
                location firstEmptyLocGroupLocation = null;


                // A full count needs an empty group with PT_LOGICAL_LOC at least 26, which lies
                // past 13, so SetHalfFlag sets HalfFlag to 1.
                if (putawayQty == MaxZoneQty)
                {
                    //查询不是同货品的最大序列零的库位组
                    var locGroupsHasInv = parent.GetLocGroupHasInventory(zoneIds);
                    //查询与条件匹配的第一个库位
                    firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(locGroupsHasInv, putawayQty, isStartByPutawayQty: true, zoneIds: zoneIds);
                    if (firstEmptyLocGroupLocation != null)
                    {
                        SetHalfFlag(firstEmptyLocGroupLocation);
                        loc = firstEmptyLocGroupLocation.LOC;
                    }
                }
                else
                {
                    // Reads every owner/SKU/lot combination with stock or pending moves per group
                    // in the two-way zone.
                    var oneSkuExternalLotLocGroups = parent.GetLocGroupSkuExternalLotHasInventory(zoneIds);

                    //只做同货品单批次的库区
                    var validLocGroups = oneSkuExternalLotLocGroups.GroupBy(n => n.LOC_GROUP).Where(n => n.Count() == 1).Select(n => n.First()).ToList();

                    // Best fit first: the smallest gap that holds the whole count.
                    loc = GetMorethanOrEqualPutawayQtyLoc(validLocGroups, putawayQty);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        return loc;
                    }

                    //查询与条件匹配的第一个库位
                    firstEmptyLocGroupLocation = parent.GetFirstLocInEmptyLocGroup(oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP).Distinct().ToList(), putawayQty, isStartByPutawayQty: true, zoneIds: zoneIds);
                    // This fallback excludes every group in the combination list, including groups
                    // with several combinations that were not used as gaps.
                    if (firstEmptyLocGroupLocation != null)
                    {
                        SetHalfFlag(firstEmptyLocGroupLocation);
                        loc = firstEmptyLocGroupLocation.LOC;
                    }

                    if (!string.IsNullOrEmpty(loc))
                    {
                        return loc;
                    }
                    // As a last resort, takes the largest gap even though it is smaller than the
                    // count.
                    loc = GetLessthanPutawayQtyLoc(validLocGroups, putawayQty);
                }

                return loc;
            }

            /// <summary>
            /// HalfFlag is only ever raised to 1 here. Example: PT_LOGICAL_LOC 20 is past 13 and
            /// sets 1; 10 leaves HalfFlag as Reset set it.
            /// </summary>
            protected void SetHalfFlag(location emptyLocGroupLocation)
            {
                var halfFlag = 1;
                if (!IsLeftHalf(Convert.ToDecimal(emptyLocGroupLocation.PT_LOGICAL_LOC)))
                    parent.HalfFlag = halfFlag;
            }

            /// <summary>
            /// Walks gaps from the smallest that fits, shifts the edge so the new stock lands at
            /// the far end of the gap, and returns the next location past the shifted edge.
            /// </summary>
            protected string GetMorethanOrEqualPutawayQtyLoc(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty)
            {
                //有库存的只会保留小序号
                foreach (var locSeqEdge in GetPutawayQtyLocSeqEdges(oneSkuExternalLotLocGroups, putawayQty, true))
                {
                    var locSeqEdgeSizeRemain = locSeqEdgesDic[locSeqEdge];

                    // Behind example: stock max 8, gap 18, count 5, so m is 13, the edge moves to
                    // 21 and GetNextLoc returns the first slot above 21, leaving 22..26. Front
                    // example: stock min 15, gap 14, count 5, so m is 9, the edge moves to 6 and
                    // the slot below 6 is returned.
                    if (locSeqEdgeSizeRemain > putawayQty)
                    {
                        var m = locSeqEdgeSizeRemain - putawayQty;

                        if (locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Behind)
                        {
                            // A positive MinSeq is the edge. A zero MinSeq comes from an
                            // unparsable min sequence, and then MaxSeq is shifted instead.
                            if (locSeqEdge.MinSeq > 0)
                                locSeqEdge.MinSeq += m;
                            else
                                locSeqEdge.MaxSeq += m;
                        }
                        else
                        {
                            if (locSeqEdge.MinSeq > 0)
                                locSeqEdge.MinSeq -= m;
                            else
                                locSeqEdge.MaxSeq -= m;
                        }
                    }

                    // Front asks for the nearest lower sequence and Behind for the nearest higher
                    // one.
                    var loc = parent.GetNextLoc(locSeqEdge.LOC_GROUP, locSeqEdge.MinSeq > 0 ? locSeqEdge.MinSeq : locSeqEdge.MaxSeq, isFront: locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        //检查剩余空间库位
                        if (!parent.IsMatchSurplusLoc(new LocGroupSeq { LOC = loc }, locSeqEdgesMayDirect[locSeqEdge], true))
                        {
                            continue;
                        }
                        if (!parent.CheckLocGroupEnableByLoc(loc, locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front))
                            return null;
                        return loc;
                    }
                }
                return null;
            }

            /// <summary>
            /// Uses each too-small gap at its stock edge without shifting, largest gap first, so
            /// new stock sits directly beside the existing stock.
            /// </summary>
            protected string GetLessthanPutawayQtyLoc(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty)
            {
                //无库存的会保留大的序号
                foreach (var locSeqEdge in GetPutawayQtyLocSeqEdges(oneSkuExternalLotLocGroups, putawayQty, false))
                {
                    var loc = parent.GetNextLoc(locSeqEdge.LOC_GROUP, locSeqEdge.MinSeq > 0 ? locSeqEdge.MinSeq : locSeqEdge.MaxSeq, isFront: locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        if (!parent.CheckLocGroupEnableByLoc(loc, locSeqEdgesMayDirect[locSeqEdge] == LocGroupDirection.Front))
                            return null;
                        return loc;
                    }
                }
                return null;
            }

            /// <summary>
            /// Turns each group's combination into one gap: its stock edge, the side to grow toward
            /// and its free slots out of 26. It fills locSeqEdgesMayDirect and, when isMorethan is
            /// true, locSeqEdgesDic.
            /// </summary>
            private List<LocSeqEdge> GetPutawayQtyLocSeqEdges(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups, decimal putawayQty, bool isMorethan)
            {
                var halfFlag = 1;
                if (oneSkuExternalLotLocGroups.Count > 0)
                {
                    // Before the loop, the locations at each row's max sequence are cached so
                    // GetLocation can skip one query per row.
                    MinMaxValue locSeqMinMax = new MinMaxValue();
                    Dictionary<LocSeqEdge, decimal> locSeqEdges = new Dictionary<LocSeqEdge, decimal>();

                    //查库位组下其他同sku同批次的库位（这里是查库存和库区下任务，要判断剩余空间）
                    parent.AddAllOneSkuExternalLotMaxLocs(oneSkuExternalLotLocGroups);

                    locSeqEdgesMayDirect = new Dictionary<LocSeqEdge, LocGroupDirection>();
                    foreach (var item in oneSkuExternalLotLocGroups)
                    {
                        // When IsValidSameSkuLot is true, rows of the requested owner, SKU and
                        // external lot produce no gap; when false, they are treated like any other
                        // row.
                        var isSameSkuLot = parent.IsValidSameSkuLot && item.OWNER_ID == parent.putawayLocInfo.OwnerId && item.SKU_ID == parent.putawayLocInfo.SkuId && item.EXTERNAL_LOT == parent.putawayLocInfo.Lot.EXTERNAL_LOT;
                        if (isSameSkuLot)
                        {

                            continue;
                        }

                        var mayDirection = LocGroupDirection.Behind;
                        LocSeqEdge key = null;
                        decimal value = 0;

                        // After parsing, a row covering 1..26 has no free slot and is skipped.
                        SetMinMaxValue(locSeqMinMax, item.MIN_LOC_SEQ, item.MAX_LOC_SEQ);
                        //查询或大于已上架的数量的清单
                        if (locSeqMinMax.MinValue == 1 && locSeqMinMax.MaxValue == MaxZoneQty)
                            continue;

                        // Stock ending at 13 or below grows behind: a max of 8 leaves 26 - 8 = 18
                        // free slots with the edge at 8.
                        if (IsLeftHalf(locSeqMinMax.MaxValue))
                        {
                            value = MaxZoneQty - locSeqMinMax.MaxValue;//库位组空余数量
                            key = new LocSeqEdge { LOC_GROUP = item.LOC_GROUP, MinSeq = locSeqMinMax.MaxValue };
                        }
                        else
                        {
                            // Right-half stock checks the Y_COORD of its max slot. Y_COORD 1 still
                            // grows behind; any other value grows to the front with min - 1 free
                            // slots, so stock at 15..20 gives 14 free slots with the edge at 15.
                            var seq = parent.GetLocation(item.LOC_GROUP, item.MAX_LOC_SEQ).Y_COORD;
                            if (seq == halfFlag)
                            {
                                value = MaxZoneQty - locSeqMinMax.MaxValue;//库位组空余数量
                                key = new LocSeqEdge { LOC_GROUP = item.LOC_GROUP, MinSeq = locSeqMinMax.MaxValue };
                            }
                            else
                            {
                                mayDirection = LocGroupDirection.Front;
                                value = locSeqMinMax.MinValue - 1;//库位组空余数量
                                key = new LocSeqEdge { LOC_GROUP = item.LOC_GROUP, MinSeq = locSeqMinMax.MinValue };
                            }
                        }

                        // Keys are new objects each time, so Add never meets a duplicate, even for
                        // two rows of the same group.
                        if (key != null)
                        {
                            locSeqEdgesMayDirect.Add(key, mayDirection);
                            locSeqEdges.Add(key, value);
                        }
                    }

                    // Fitting gaps are ordered by free slots ascending, then by group; too-small
                    // gaps by free slots descending, then by group.
                    if (isMorethan)
                    {
                        locSeqEdgesDic = locSeqEdges;
                        return locSeqEdges.Where(n => n.Value >= putawayQty).OrderBy(n => n.Value).ThenBy(n => n.Key.LOC_GROUP).Select(n => n.Key).ToList();
                    }
                    else
                        return locSeqEdges.Where(n => n.Value < putawayQty).OrderByDescending(n => n.Value).ThenBy(n => n.Key.LOC_GROUP).Select(n => n.Key).ToList();
                }
                // With no rows both dictionaries keep their previous contents, and the empty
                // result means they are not read.
                return new List<LocSeqEdge>();
            }

            /// <summary>
            /// Full capacity of a two-way group in slots; its half, 13, separates the left half
            /// from the right.
            /// </summary>
            public const decimal MaxQty = 26;
        }

        /// <summary>
        /// Common base for zone calculators: keeps the parent processor for its query helpers,
        /// while each subclass supplies MaxZoneQty and Calc.
        /// </summary>
        public abstract class CalcPutawayLocZoneAbstrator
        {
            protected IWmsWorkContext unity;

            protected CalcPutawayLocProcessor parent;

            protected abstract decimal MaxZoneQty { get; }

            public abstract string Calc(decimal putawayQty);

            public CalcPutawayLocZoneAbstrator(CalcPutawayLocProcessor parent, IWmsWorkContext unity)
            {
                this.unity = unity;
                this.parent = parent;
            }

            public string CalcPutawayLoc(decimal putawayQty)
            {
                return Calc(putawayQty);
            }

            /// <summary>
            /// Both values fall back to 0 when unparsable. Example: min "3" and max "8" give 3 and
            /// 8; an unparsable min leaves both at 0.
            /// </summary>
            protected void SetMinMaxValue(MinMaxValue val, string minValue, string maxValue)
            {
                val.MinValue = 0;
                val.MaxValue = 0;
                decimal value;
                if (!decimal.TryParse(minValue, out value))
                    return;
                val.MinValue = value;
                if (!decimal.TryParse(maxValue, out value))
                    return;
                val.MaxValue = value;
            }
        }

        public class MinMaxValue
        {
            public decimal MinValue { get; set; }
            public decimal MaxValue { get; set; }
        }

        protected enum TwowayRestrict
        {
            /// <summary>
            /// 全部
            /// </summary>
            All = 0,
            /// <summary>
            /// 仅上架前段
            /// </summary>
            OnlyPTSmallDirection,
            /// <summary>
            /// 仅上架后段
            /// </summary>
            OnlyPTBigDirection
        }

        /// <summary>
        /// Front means toward lower PT_LOGICAL_LOC and Behind toward higher, as GetNextLoc applies
        /// them.
        /// </summary>
        protected enum LocGroupDirection
        {
            [Description("向前")]
            Front = 0,
            [Description("向后")]
            Behind = 1
        }

        /// <summary>
        /// Zone ids are compared with the location COLUMN field in the queries and with
        /// PutawayTaskLocGroup.ZONE.
        /// </summary>
        public static class LocationZone
        {
            /// <summary>
            /// 双向库区
            /// </summary>
            public const string TwowayZoneId = "2";
            /// <summary>
            /// 单向库区
            /// </summary>
            public const string SignleZoneId1 = "1";
            public const string SignleZoneId2 = "3";
        }
        #region 同库位组封装
        /// <summary>
        /// Hook that returns the list unchanged here; a derived processor may narrow it.
        /// </summary>
        protected virtual List<PutawayTaskLocGroup> FilterSameSkuLotLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            return putawayTaskLocGroups;
        }

        /// <summary>
        /// 去掉已有分配数量的库位组
        /// </summary>
        /// <param name="putawayTaskLocGroups"></param>
        /// <returns></returns>
        protected virtual List<PutawayTaskLocGroup> TrimAllocatedLocGroups(List<PutawayTaskLocGroup> putawayTaskLocGroups)
        {
            // Checks INV_SKU_LOC and drops any group where some location has ALLOCATED_QTY above
            // zero.
            var locGroups = putawayTaskLocGroups.Select(n => n.LOC_GROUP).ToList();
            List<string> locGroupsAlreadyAllocated = crud.SqlQuery($@"SELECT LOC_GROUP
                FROM INV_SKU_LOC INV
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE LOC_GROUP IN ('{CommonMethod.GetSqlIn(locGroups)}') AND INV.ALLOCATED_QTY > 0
                GROUP BY LOC_GROUP");

            if (locGroupsAlreadyAllocated.Count > 0)
                return putawayTaskLocGroups.Where(n => !locGroupsAlreadyAllocated.Contains(n.LOC_GROUP)).ToList();

            return putawayTaskLocGroups;
        }

        /// <summary>
        /// 同货品同批次有库存的库位组
        /// </summary>
        /// <returns></returns>
        protected virtual List<PutawayTaskLocGroup> GetSameSkuLotLocGroups()
        {
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            // MySQL GROUP_CONCAT sorted numerically and cut at the first comma yields the lowest
            // and highest PT_LOGICAL_LOC text per group; the request values are escaped before
            // they go into the SQL.
            return crud.SqlQuery<PutawayTaskLocGroup>($@"SELECT LOC_GROUP,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ, MIN(`COLUMN`) AS ZONE, MIN(`LOC_LEVEL`) AS FLOOR
                FROM INV_LOT_LOC_LPN_CASE INV
                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE INV.OWNER_ID = '{EscapeSqlString(putawayLocInfo.OwnerId)}' AND INV.SKU_ID = '{EscapeSqlString(putawayLocInfo.SkuId)}' AND  LOT.EXTERNAL_LOT = '{EscapeSqlString(putawayLocInfo.Lot.EXTERNAL_LOT)}' AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = '{EscapeSqlString(skuRule.SKU_GROUP1)}' AND INV.INV_QTY > 0
                GROUP BY LOC_GROUP
                ORDER BY LOC_GROUP");
        }

        /// <summary>
        /// 库位组内指定序号前后的下一个库位
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locSeq"></param>
        /// <param name="isFront"></param>
        /// <returns></returns>
        protected virtual string GetNextLoc(string locGroup, decimal locSeq, bool isFront)
        {
            // Example: locSeq 8 with isFront false returns the location with the smallest sequence
            // above 8, and with isFront true the largest below 8. The result is null when no such
            // location exists.
            string andPtLogicalLoc = string.Empty;
            string sort = "ASC";
            if (isFront)
            {
                andPtLogicalLoc = string.Format("AND CAST(PT_LOGICAL_LOC AS DECIMAL)  < {0}", locSeq);
                sort = "DESC";
            }
            else
            {
                andPtLogicalLoc = string.Format("AND CAST(PT_LOGICAL_LOC AS DECIMAL)  > {0}", locSeq);
            }

            string sql = $@"SELECT LOC
                        FROM location
                        WHERE LOC_GROUP ='{EscapeSqlString(locGroup)}'
                        #AND_PT_LOGICAL_LOC#
                        ORDER BY  CAST(PT_LOGICAL_LOC AS DECIMAL) {sort}
                        LIMIT 1";

            return crud.SqlQuery(sql.Replace("#AND_PT_LOGICAL_LOC#", andPtLogicalLoc)).FirstOrDefault();
        }

        /// <summary>
        /// 库位组内最小序号前一个、最大序号后一个库位
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="minLocSeq"></param>
        /// <param name="maxLocSeq"></param>
        /// <returns></returns>
        protected virtual LocGroupSeqNext GetLocGroupSeqNext(string locGroup, string minLocSeq, string maxLocSeq)
        {
            // Sorts numerically in memory with unparsable sequences last, then returns the slots
            // before the min and after the max, both found by text match.
            var locations = crud.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup, false).ToList().OrderBy(n => decimal.TryParse(n.PT_LOGICAL_LOC, out var seq) ? seq : decimal.MaxValue).ToList();
            if (locations.Count == 0)
                return null;

            int minIndex = locations.FindIndex(n => n.PT_LOGICAL_LOC == minLocSeq);
            int maxIndex = locations.FindIndex(n => n.PT_LOGICAL_LOC == maxLocSeq);

            return new LocGroupSeqNext
            {
                FrontLocGroupSeq = minIndex != 0 ? new LocGroupSeq { LOC = locations[minIndex - 1].LOC, LOC_SEQ = locations[minIndex - 1].PT_LOGICAL_LOC } : null,
                BehindLocGroupSeq = maxIndex != locations.Count - 1 ? new LocGroupSeq { LOC = locations[maxIndex + 1].LOC, LOC_SEQ = locations[maxIndex + 1].PT_LOGICAL_LOC } : null
            };
        }

        protected virtual string GetOtherSkuLocMaxSeqInLocGroup(string locGroup, string ownerId, string skuId, LotAttributeDTO lot)
        {
            // Returns the highest numeric PT_LOGICAL_LOC of stock in the group that differs in
            // owner, SKU or external lot, as text; with no such stock the result is null.
            var list = crud.SqlQuery($@"SELECT CAST(MAX(CAST(PT_LOGICAL_LOC AS DECIMAL)) AS CHAR)
                    FROM inv_lot_loc_lpn_case Inv
                    INNER JOIN LOCATION  l ON inv.LOC = l.LOC
                    INNER JOIN LOT_ATTRIBUTE Lot ON LOT.LOT = INV.`LOT`         
                    WHERE L.LOC_GROUP = '{EscapeSqlString(locGroup)}' AND (inv.OWNER_ID != '{EscapeSqlString(ownerId)}' OR Inv.SKU_ID != '{EscapeSqlString(skuId)}' OR  Lot.EXTERNAL_LOT != '{EscapeSqlString(lot.EXTERNAL_LOT)}')
                    AND INV.INV_QTY > 0 
                    GROUP BY LOC_GROUP
                    LIMIT 1");

            if (list.Count == 0)
                return null;

            return list.First();
        }
        protected virtual List<CalcPutawayLocProcessor.LocGroupSkuExternalLot> GetLocGroupSkuExternalLotHasInventory(params string[] zoneIds)
        {
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            // Stock rows are UNIONed with pending-move rows (MOVE_STATUS_SC = 10, joined on
            // TO_LOC), so target slots of those moves count like stock; UNION drops identical
            // rows.
            string sqlInv = $@"SELECT L.LOC_GROUP,INV.OWNER_ID,INV.SKU_ID,LOT.EXTERNAL_LOT,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ
                FROM INV_LOT_LOC_LPN_CASE INV
                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC
                WHERE INV.INV_QTY > 0 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = '{skuRule.SKU_GROUP1}'  AND L.`COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}')
                GROUP BY L.LOC_GROUP,INV.OWNER_ID,INV.SKU_ID,LOT.EXTERNAL_LOT";

            string sqlMove = $@"SELECT L.LOC_GROUP,MOVE.OWNER_ID,MOVE.SKU_ID,LOT.EXTERNAL_LOT,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL)), ',', 1) MIN_LOC_SEQ,SUBSTRING_INDEX(GROUP_CONCAT(PT_LOGICAL_LOC ORDER BY CAST(PT_LOGICAL_LOC AS DECIMAL) DESC), ',', 1) MAX_LOC_SEQ
                FROM INV_MOVE_PICK_DETAIL MOVE
                INNER JOIN LOT_ATTRIBUTE LOT ON MOVE.LOT = LOT.LOT
                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC
                WHERE MOVE_STATUS_SC = 10 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = '{skuRule.SKU_GROUP1}'  AND L.`COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}')
                GROUP BY L.LOC_GROUP,MOVE.OWNER_ID,MOVE.SKU_ID,LOT.EXTERNAL_LOT";

            return crud.SqlQuery<LocGroupSkuExternalLot>(sqlInv + " UNION " + sqlMove);
        }

        protected virtual List<string> GetLocGroupHasInventory(params string[] zoneIds)
        {
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            // Lists groups with any stock or any pending move in the given columns; the move part
            // has no GROUP BY, and UNION removes the duplicates.
            string sqlInv = $@"SELECT L.LOC_GROUP
                FROM INV_SKU_LOC INV
                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = '{skuRule.SKU_GROUP1}' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}')
                GROUP BY L.LOC_GROUP";

            string sqlMove = $@"SELECT L.LOC_GROUP
                FROM INV_MOVE_PICK_DETAIL MOVE
                INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                WHERE MOVE_STATUS_SC = 10 AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK' AND L.LOC_CATEGORY_SC = '{skuRule.SKU_GROUP1}' AND `COLUMN` IN ('{CommonMethod.GetSqlIn(zoneIds)}')";

            return crud.SqlQuery(sqlInv + " UNION " + sqlMove);
        }

        /// <summary>
        /// 查询空库位组中与条件匹配的第一个库位
        /// </summary>
        /// <param name="locGroupsHasInv"></param>
        /// <param name="putawayQty"></param>
        /// <param name="isStartByPutawayQty"></param>
        /// <param name="sort"></param>
        /// <param name="zoneIds"></param>
        /// <returns></returns>
        protected virtual location GetFirstLocInEmptyLocGroup(List<string> locGroupsHasInv, decimal putawayQty, bool isStartByPutawayQty, string sort = "", params string[] zoneIds)
        {
            // Skips groups in locGroupsHasInv and requires X_COORD at least putawayQty, plus
            // PT_LOGICAL_LOC at least putawayQty when isStartByPutawayQty is set. The first row by
            // X_COORD (descending when sort is "desc"), then group and sequence, wins. Example: 5
            // LPNs need X_COORD >= 5.
            var skuRule = ownerInfo.GetSkuRule(putawayLocInfo.OwnerId, putawayLocInfo.SkuId);
            string andLocGroup = string.Empty;
            string andPtLogicalLoc = string.Empty;
            if (locGroupsHasInv.Count > 0)
            {
                andLocGroup = $"AND LOC_GROUP NOT IN ('{CommonMethod.GetSqlIn(locGroupsHasInv)}')";
            }
            if (isStartByPutawayQty)
            {
                andPtLogicalLoc = string.Format("AND CAST(PT_LOGICAL_LOC AS DECIMAL)  >= {0}", putawayQty);
            }

            string sql = string.Format(@"SELECT *
                        FROM location
                        WHERE LOC_CATEGORY_SC = '{0}' AND IS_ACTIVE = 'Y' AND `STATUS` = 'OK' AND `COLUMN` IN ('{1}') AND X_COORD >= {2}
                        #AND_LOC_GROUP# #AND_PT_LOGICAL_LOC#
                        ORDER BY X_COORD {3},LOC_GROUP,PT_LOGICAL_LOC
                        LIMIT 1", skuRule.SKU_GROUP1, CommonMethod.GetSqlIn(zoneIds), putawayQty, sort);

            var firstLocation = crud.SqlQuery<location>(sql.Replace("#AND_LOC_GROUP#", andLocGroup).Replace("#AND_PT_LOGICAL_LOC#", andPtLogicalLoc)).FirstOrDefault();
            // A hit in a group with any inactive or non-OK location is returned as null rather
            // than trying the next row.
            if (firstLocation != null && !CheckLocGroupEnableByLoc(firstLocation.LOC, true))
                return null;

            return firstLocation;
        }

        private static string EscapeSqlString(string value)
        {
            // Doubles backslashes and single quotes, so O'K becomes O''K inside a quoted literal;
            // null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        private static bool IsTwowayZone(PutawayTaskLocGroup locGroup)
        {
            return locGroup.ZONE == LocationZone.TwowayZoneId;
        }

        /// <summary>
        /// 检查库位所在库位组是否全部可用
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="isFront"></param>
        /// <returns></returns>
        private bool CheckLocGroupEnableByLoc(string loc, bool isFront)
        {
            // Looks at every location sharing the loc's group and COLUMN, and any one that is not
            // active or not OK fails the check. Empty or unknown locs also fail.
            if (string.IsNullOrEmpty(loc))
                return false;

            var locModel = crud.GetByID<location>(loc);
            if (locModel == null)
                return false;

            var locGroupLocations = crud.GetQueryableByQuery<location>(n => n.LOC_GROUP == locModel.LOC_GROUP && n.COLUMN == locModel.COLUMN, false).OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            if (locGroupLocations.Any(x => x.IS_ACTIVE != "Y" || x.STATUS != "OK"))
                return false;

            return true;
        }

        private void AddAllOneSkuExternalLotMaxLocs(List<LocGroupSkuExternalLot> oneSkuExternalLotLocGroups)
        {
            if (oneSkuExternalLotLocGroups == null || oneSkuExternalLotLocGroups.Count == 0)
                return;
            // Group and sequence are matched independently, so a location is cached whenever its
            // group and its sequence each appear in some row, not only as a pair.
            var locGroups = oneSkuExternalLotLocGroups.Select(n => n.LOC_GROUP);
            var locSeqs = oneSkuExternalLotLocGroups.Select(n => n.MAX_LOC_SEQ);
            oneSkuExternalLotMaxLocs = crud.GetByQuery<location>(n => locGroups.Contains(n.LOC_GROUP) && locSeqs.Contains(n.PT_LOGICAL_LOC), true);
        }

        protected virtual location GetLocation(string locGroup, string ptLogicalLoc)
        {
            // Checks the cache first, then queries directly; the cache holds only rows from the
            // last AddAllOneSkuExternalLotMaxLocs call.
            if (this.oneSkuExternalLotMaxLocs != null)
            {
                var model = this.oneSkuExternalLotMaxLocs.FirstOrDefault(n => n.LOC_GROUP == locGroup && n.PT_LOGICAL_LOC == ptLogicalLoc);
                if (model != null)
                    return model;
            }
            return crud.Get<location>(n => n.LOC_GROUP == locGroup && n.PT_LOGICAL_LOC == ptLogicalLoc);
        }
        /// <summary>
        /// 检查是否匹配剩余空间库位
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="direction"></param>
        /// <param name="isTwowayZone"></param>
        /// <returns></returns>
        protected virtual bool IsMatchSurplusLoc(LocGroupSeq loc, LocGroupDirection direction, bool isTwowayZone)
        {
            // Accepts every neighbour here; derived processors can override it to test remaining
            // space.
            return true;
        }
        #endregion 同库位组封装
    }
}
