/*
 * Picks at most one putaway location for a receipt LPN. BuildLoc keeps the request, takes the base
 * rule candidates and loads their location rows. It then tries the SKU's C location zone
 * (SKU_UDF9) in GetCLocation, then B-type locations (MAX_LPN_QTY 3) in zones from ptZoneIds or in
 * the zone of the SKU's B location (SKU_UDF10). Candidates that hold stock are filtered by produce
 * date and ordered by PT_LOGICAL_LOC distance. If SetOption(true) was called, the chosen
 * location's UDF1 to UDF3 record pallet count, receipt and LPNs and are saved at once.
 * ReceiptPutawayFunction instead asks ReceiptService and stores its result for GetLocs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Exception;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class IxnorexCustomizedSuggestLocFunction : PutawayConfigureRuleStrategy, ICustomizedFunction
    {
        /// <summary>
        /// The unit of work is resolved here so FilterLocs can save the updated location row.
        /// </summary>
        public IxnorexCustomizedSuggestLocFunction(IWmsWorkContext unity) : base(unity)
        {
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        /// <summary>
        /// Filled only by ReceiptPutawayFunction and returned by GetLocs; BuildLoc does not touch
        /// it.
        /// </summary>
        private List<string> LocIds;
        private List<string> ptZoneIds;
        /// <summary>
        /// Set by BuildLoc and read by every helper below, so those helpers depend on the current
        /// BuildLoc call.
        /// </summary>
        private SuggestLocRequestDTO request;
        /// <summary>
        /// 最后返回的locs
        /// </summary>
        private List<string> _suggestLocIds;

        /// <summary>
        /// Location rows of the base candidates; the C and B searches choose only from these, not
        /// from the whole location table.
        /// </summary>
        private List<location> _suggestLocations;

        /// <summary>
        /// 是否更新货位属性
        /// </summary>
        private bool isUpdateLoactionInfo;
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// 上架任务的生产日期
        /// </summary>
        private DateTime? putawayProduceDate;

        /// <summary>
        /// 是否需要返架
        /// </summary>
        /// <param name="isUpdateLoactionInfo"></param>
        public void SetOption(bool isUpdateLoactionInfo)
        {
            // Defaults to false, which leaves the location UDF fields untouched in FilterLocs; it
            // has to be set before BuildLoc.
            this.isUpdateLoactionInfo = isUpdateLoactionInfo;
        }

        /// <summary>
        /// 根据仓库ID、包装等级，查询可用库位列表
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            // Stored before the base call because FilterLocs and all its helpers read the request
            // from this field.
            this.request = request;

            _suggestLocIds = base.BuildLoc(request);

            // No candidates means no location rows to choose from, so the empty or null base
            // result is passed back as is.
            if (StringHelper.IsEmpty(_suggestLocIds))
            {
                return _suggestLocIds;
            }

            // The list returned from here holds one location or none.
            return FilterLocs();
        }

        /// <summary>
        /// 获取上架任务明细的生产日期
        /// </summary>
        private void InitPutawayTaskDetail()
        {
            // Takes the first putaway detail matching receipt, SKU and LPN; with no match, or no
            // date on it, the date stays null and FilterInvProduceDate removes nothing.
            putawayProduceDate = aini.GetQueryableByQuery<putaway_detail>(t =>
                    t.RECEIPT_ID == request.ReceiptId && t.SKU_ID == request.SkuId && t.LPN_ID == request.LpnId)
                .FirstOrDefault()?.PRODUCE_DATE;
        }

        /// <summary>
        /// 根据货位信息过滤货位
        /// </summary>
        /// <returns></returns>
        private List<string> FilterLocs()
        {
            InitPutawayTaskDetail();
            //建议货位的详细信息
            _suggestLocations = aini.GetByIDs<location>(n => n.LOC, _suggestLocIds);
            // Only the first location of the chosen list is used; lists that went through
            // LocationSort are nearest to the centre first.
            location suggestLoc = GetSuggestLocModel()?.FirstOrDefault();

            if (suggestLoc != null && isUpdateLoactionInfo)
            {
                decimal receiptQnty;
                // UDF1 holds a pallet count; an empty or non-numeric value parses as 0, so the
                // first putaway writes "1", and "4" becomes "5".
                decimal.TryParse(suggestLoc.LOCATION_UDF1, out receiptQnty);
                suggestLoc.LOCATION_UDF1 = (receiptQnty + 1).ToString("F0");
                // UDF2 records the receipt that last used this location; GetBLocation prefers B
                // locations whose UDF2 matches the current receipt.
                suggestLoc.LOCATION_UDF2 = request.ReceiptId;

                // UDF3 is a comma-terminated LPN list, and the LPN is appended only if absent,
                // e.g. "L1," becomes "L1,L2,". The UDF1 count above is raised in either case.
                if (string.IsNullOrEmpty(suggestLoc.LOCATION_UDF3)
                    || (!string.IsNullOrEmpty(suggestLoc.LOCATION_UDF3) && !suggestLoc.LOCATION_UDF3.Split(',').Contains(request.LpnId)))
                {
                    suggestLoc.LOCATION_UDF3 = suggestLoc.LOCATION_UDF3 + request.LpnId + ",";
                }

                unitOfWork.DataContext.Update(suggestLoc);
                // Saved right away through the unit of work resolved in the constructor.
                unitOfWork.Commit(true);
            }

            return suggestLoc != null ? new List<string>() { suggestLoc.LOC } : new List<string>();
        }

        public List<string> GetLocs()
        {
            return LocIds;
        }

        /// <summary>
        /// Suggests through the receipt suggestion (as DifferentCustomerSuggestLocFunction); GetLocs returns the result.
        /// </summary>
        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            // Lot attributes are copied from the receipt detail history row into the DTO used as
            // the request's Lot.
            var attrDto = new SCM.WMS7.DTO.Query.LotAttributeDTO();
            SCM.WMS7.DTO.AutoMapper.Extend(attrDto, rdhModel);
            SuggestLocRequestDTO locrequest = new SuggestLocRequestDTO()
            {
                OwnerId = putawatyDetail.OWNER_ID,
                SkuId = putawatyDetail.SKU_ID,
                LpnId = putawatyDetail.LPN_ID,
                CaseId = putawatyDetail.CASE_ID,
                KeyLot = putawatyDetail.KEY_LOT,
                Lot = attrDto,
                PackId = putawatyDetail.PACK_ID,
                RDHGuid = rdhModel.GUID,
                Qty = putawayQty,
                ReceiptId = putawatyDetail.RECEIPT_ID,
                SkuOwnerId = putawatyDetail.SKU_OWNER_ID,
                FromLoc = putawatyDetail.LOC
            };
            // With a rule detail the suggestion is limited to its rule and that one line; without
            // it both are null. The result goes into LocIds, which GetLocs returns.
            LocIds = unity.Resolve<ReceiptService>().CalcSuggestLocIds(locrequest, new SuggestLocOptions()
            {
                PutawayRuleId = ruleDetail?.PUTAWAY_RULE_ID,
                putawayRuleLineIds = ruleDetail == null ? null : new List<decimal> { ruleDetail.LINE_ID },
                SuggestLocBatchCount = 500,
                SuggestLocQty = 1
            }).LocIds;
        }

        /// <summary>
        /// Drops locations holding stock of another produce date than the putaway task's
        /// (a stack keeps one produce date); without a task produce date nothing is dropped.
        /// </summary>
        private List<location> FilterInvProduceDate(List<location> locations)
        {
            // Without a task produce date, or with no locations, the list is returned unchanged,
            // null included.
            if (!putawayProduceDate.HasValue || locations == null || !locations.Any())
            {
                return locations;
            }
            var locIds = locations.Select(n => n.LOC).ToList();
            // Only the calendar day is compared, so other times on the same day still match; stock
            // with zero quantity or no produce date does not block a location.
            var produceDate = putawayProduceDate.Value.Date;
            var otherDateLocs = aini.GetQueryableByQuery<vinventory>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0
                    && n.PRODUCE_DATE.HasValue && n.PRODUCE_DATE.Value.Date != produceDate)
                .Select(n => n.LOC).Distinct().ToList();
            // A location holding positive stock of another day is removed; one holding only
            // same-day stock stays.
            return locations.Where(n => !otherDateLocs.Contains(n.LOC)).ToList();
        }

        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
            throw new NotImplementedException();
        }

        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 获取组盘SKU的不同批次总数
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private int GetPalletQty(string receiptId, string skuId)
        {
            // Counts distinct LPNs received for the SKU on the receipt, leaving out "N/A"; rows
            // for P1, P1 and P2 give 2.
            return aini.GetQueryableByQuery<receipt_detail_history>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();
        }

        /// <summary>
        /// 获取货位
        /// </summary>
        /// <returns></returns>
        private List<location> GetSuggestLocModel()
        {
            List<location> resultlocs = null;
            string receiptId = request.ReceiptId;
            string skuId = request.SkuId;
            // The receipt's owner id is the owner key for the SKU lookups below.
            string opwhId = aini.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == receiptId).Select(n => n.OWNER_ID).FirstOrDefault();

            // The SKU is added to ownerInfo before its UDF row and SKU record are read from it.
            ownerInfo.AddSkus(opwhId, new[] { skuId });
            sku_udf skuInfo = ownerInfo.GetSkuUdf(opwhId, skuId);
            sku currentSku = ownerInfo.GetSku(opwhId, skuId, false);

            int palletQty = GetPalletQty(receiptId, skuId);

            // SKU_UDF9 names the C (centre) location and SKU_UDF10 the B location; either may be
            // empty, and then that branch below is skipped.
            string locC = skuInfo?.SKU_UDF9;
            string locB = skuInfo?.SKU_UDF10;
            List<string> pickLoc = new List<string>() { locC, locB };

            string locZOneId = string.Empty;
            //建议货位
            List<location> suggestLoc = aini.GetQueryableByQuery<location>(n => pickLoc.Contains(n.LOC)).ToList();

            if (!string.IsNullOrEmpty(locC))
            {
                var centerLoc = suggestLoc.FirstOrDefault(n => n.LOC == locC);
                // GetCLocation returns null when nothing fits and otherwise a non-empty list.
                resultlocs = GetCLocation(centerLoc, palletQty);

                if (resultlocs != null)
                {
                    return resultlocs;
                }

                // Fallback order after the C zone: B locations in ptZoneIds[1], then in
                // ptZoneIds[2].
                locZOneId = ptZoneIds[1];
                resultlocs = GetBLocation(locZOneId);

                if (resultlocs != null && resultlocs.Any())
                {
                    return resultlocs;
                }

                locZOneId = ptZoneIds[2];
                resultlocs = GetBLocation(locZOneId);

                if (resultlocs != null && resultlocs.Any())
                {
                    return resultlocs;
                }
            }

            // Reached when there is no C location or every C fallback came up empty.
            if (!string.IsNullOrEmpty(locB))
            {
                // If the B location does not exist the zone id is null, and only candidates with a
                // null ZONE_ID could match.
                locZOneId = suggestLoc.FirstOrDefault(n => n.LOC == locB)?.ZONE_ID;

                resultlocs = GetBLocation(locZOneId);

                if (resultlocs != null && resultlocs.Any())
                {
                    return resultlocs;
                }

                locZOneId = ptZoneIds[2];
                resultlocs = GetBLocation(locZOneId);

                if (resultlocs != null && resultlocs.Any())
                {
                    return resultlocs;
                }
            }

            // Null or empty here means no location, and FilterLocs then returns an empty list.
            return resultlocs;
        }

        /// <summary>
        /// 获取C库位
        /// </summary>
        /// <param name="centerLoc"></param>
        /// <param name="receivedPalletCount">已组盘SKU的数量</param>
        /// <returns></returns>
        private List<location> GetCLocation(location centerLoc, int receivedPalletCount)
        {
            // With five or fewer pallets the 8-deep C locations are skipped and the search goes
            // straight to B locations in the centre's zone, sorted by distance from the centre.
            List<location> suggestLocs = null;
            if (centerLoc == null)
            {
                return suggestLocs;
            }

            string zoneId = centerLoc.ZONE_ID;
            // C candidates are storage locations in the centre's zone holding up to 8 LPNs.
            List<location> locations = _suggestLocations
                .Where(n => n.ZONE_ID == zoneId && n.LOC_USAGE_SC == "StorageLoc" && n.MAX_LPN_QTY == 8).ToList();

            //如果超过5个托盘SKU,除了要放在同一个货位外,检查同一货位一垛数量是否超过8
            if (receivedPalletCount > 5)
            {
                //不同为库位,同SKU一垛数量最多8垛,检查同一货位一垛数量是否超过8
                try
                {
                    // Locations already in use with a UDF1 count from 1 to 7 come first. A
                    // non-numeric UDF1 throws inside ToList, and the empty catch then leaves
                    // suggestLocs null, so the search moves on.
                    suggestLocs = locations.Where(n => !string.IsNullOrEmpty(n.LOCATION_UDF1)
                                                       && Convert.ToDecimal(n.LOCATION_UDF1) is { } udf1Qty
                                                       && udf1Qty > 0 && udf1Qty < 8).ToList();

                    suggestLocs = FilterInvProduceDate(suggestLocs); // 添加库存过滤
                }
                catch (Exception)
                {

                }

                if (suggestLocs != null && suggestLocs.Any())
                {
                    return suggestLocs;
                }

                // Next come unused C locations (empty UDF1), nearest to the centre by
                // PT_LOGICAL_LOC first.
                suggestLocs = LocationSort(locations.Where(n => string.IsNullOrEmpty(n.LOCATION_UDF1)).ToList(),
                    centerLoc);

                //原有库位
                if (suggestLocs != null && suggestLocs.Any())
                {
                    return suggestLocs;
                }
            }

            //其它库位
            return GetBLocation(zoneId, centerLoc); //B库位
        }

        /// <summary>
        /// 获取B库位
        /// </summary>
        /// <returns></returns>
        private List<location> GetBLocation(string zoneId, location centerLoc = null)
        {
            List<location> suggestLocs = new List<location>();

            try
            {
                // First choice is B storage in the zone that this receipt already uses (UDF2) with
                // fewer than 3 pallets counted. A non-numeric UDF1 throws, and the catch keeps the
                // empty list from above.
                suggestLocs = _suggestLocations.Where(n => n.ZONE_ID == zoneId && n.LOC_USAGE_SC == "StorageLoc" && n.MAX_LPN_QTY == 3 && n.LOCATION_UDF2 == request.ReceiptId && !string.IsNullOrEmpty(n.LOCATION_UDF1) && Convert.ToDecimal(n.LOCATION_UDF1) < 3).ToList();
                suggestLocs = FilterInvProduceDate(suggestLocs); // 添加库存过滤
            }
            catch (Exception)
            {

            }

            if (suggestLocs != null && suggestLocs.Any())
            {
                return LocationSort(suggestLocs.ToList(), centerLoc);
            }


            // Otherwise unused B locations in the zone are taken, and no produce-date filter is
            // applied to them.
            suggestLocs = _suggestLocations.Where(n =>
                    n.ZONE_ID == zoneId && n.LOC_USAGE_SC == "StorageLoc" && n.MAX_LPN_QTY == 3 && string.IsNullOrEmpty(n.LOCATION_UDF1))
                .ToList();
            // LocationSort returns null for an empty list, so callers test for null as well as for
            // empty.
            return LocationSort(suggestLocs.ToList(), centerLoc);
        }

        /// <summary>
        /// 相邻货位按PT逻辑索引距离排序
        /// </summary>
        /// <param name="locations"></param>
        /// <param name="centerLoc"></param>
        /// <returns></returns>
        private List<location> LocationSort(List<location> locations, location centerLoc)
        {
            List<location> suggestLocs = null;
            if (locations == null || !locations.Any())
            {
                return suggestLocs;
            }

            //中心货位的PT逻辑索引
            decimal centerPtLogicalLocIndex;
            // A missing centre or a non-numeric index parses as 0, so without a centre the
            // locations sort by the size of their own index.
            decimal.TryParse(centerLoc?.PT_LOGICAL_LOC, out centerPtLogicalLocIndex);

            // OrderBy is stable, so locations at equal distance keep their candidate order.
            suggestLocs = locations.OrderBy(n =>
            {
                decimal ptLogicalLocIndex;
                decimal.TryParse(n.PT_LOGICAL_LOC, out ptLogicalLocIndex);

                // The distance is the sort key, e.g. index 12 against centre 15 gives 3.
                return Math.Abs(CommonMethod.GetDecReduce(ptLogicalLocIndex, centerPtLogicalLocIndex));
            }).ToList();

            return suggestLocs;
        }
    }
}
