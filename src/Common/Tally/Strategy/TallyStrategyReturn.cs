/*
 * Picks a tally group for a returned item from where that item is stored. It takes the location
 * from existing stock first, then from the SKU rule's return location or zone, then from the
 * replenishment location. It then looks for a rule detail that covers that location, then its
 * zone, then the zone's area. The owner, the SKU and the rule details come from TallyStrategyBase.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Tally.Strategy
{
    public partial class TallyStrategyReturn : TallyStrategyBase
    {
        public TallyStrategyReturn(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override int? CalcGroupId()
        {
            var locInfo = GetReturnLocInfo();
            if (locInfo != null)
            {
                return CalcGroupId(locInfo);
            }
            return null;
        }

        private int? CalcGroupId(ReturnLocInfo locInfo)
        {
            // The checks run from narrowest to widest, and the first hit wins. The zone step fills
            // ZoneId from the location, and the area step then reuses that ZoneId. For example,
            // location L1 in zone Z1 with no LOC or ZONE rule row ends in the area of Z1.
            return MatchLocGroupId(locInfo) ?? MatchZoneGroupId(locInfo) ?? MatchAreaGroupId(locInfo);
        }

        private int? MatchLocGroupId(ReturnLocInfo locInfo)
        {
            return MatchGroupId(locInfo.LocId, TallyType.LOC);
        }

        private int? MatchZoneGroupId(ReturnLocInfo locInfo)
        {
            // Loads the location only when the zone is still unknown. A zone-only result from the
            // SKU rule skips this load.
            locInfo.ZoneId = locInfo.ZoneId ?? repo.GetByID<location>(locInfo.LocId).ZONE_ID;
            return MatchGroupId(locInfo.ZoneId, TallyType.ZONE);
        }

        private int? MatchAreaGroupId(ReturnLocInfo locInfo)
        {
            // When no area_detail row has the zone, areaId is null and no group is found.
            var areaId = repo.Get<area_detail>(x => x.ZONE_ID == locInfo.ZoneId, false)?.AREA_ID;
            return MatchGroupId(areaId, TallyType.AREA);
        }

        private int? MatchGroupId(string id, TallyType tallyType)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // An empty id never matches. Otherwise the first rule detail wins whose classification
            // is the type's description and whose comma-separated TYPE_VALUE matches the id by
            // SplitContains. For example, a LOC row with "L1,L5" and group 3 gives 3 for L1.
            return RuleDetails.Find(x => x.CLASSIFICATION_TYPE == tallyType.Description() && x.TYPE_VALUE.SplitContains(id, ","))?.GROUP_NUMBER;
        }

        private ReturnLocInfo GetReturnLocInfo()
        {
            // The first source that gives a location or zone wins, and the later sources are not
            // read.
            return GetInvReturnLoc() ?? GetSkuReturnLoc() ?? GetReplenishmentLoc();
        }

        /// <summary>Where the owner's stock of the SKU already is (the first location, by code, of its inventory with quantity); null when it has none.</summary>
        private ReturnLocInfo GetInvReturnLoc()
        {
            var loc = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId && x.INV_QTY > 0, false)
                .OrderBy(x => x.LOC).Select(x => x.LOC).FirstOrDefault();
            return string.IsNullOrEmpty(loc) ? null : new ReturnLocInfo { LocId = loc };
        }

        /// <summary>The SKU's replenishment location (its first active replenishment setting); null when it has none.</summary>
        private ReturnLocInfo GetReplenishmentLoc()
        {
            var loc = repo.GetQueryableByQuery<sku_replenishment>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId && x.IS_ACTIVE == "Y", false)
                .OrderBy(x => x.SEQ_NO).Select(x => x.LOC).FirstOrDefault();
            return string.IsNullOrEmpty(loc) ? null : new ReturnLocInfo { LocId = loc };
        }

        private ReturnLocInfo GetSkuReturnLoc()
        {
            // A RETURN_LOC on the SKU rule takes precedence over its RETURN_ZONE.
            var skuRule = repo.GetByID<sku_rule>(ownerId, skuId);
            if (!string.IsNullOrEmpty(skuRule.RETURN_LOC))
            {
                return new ReturnLocInfo { LocId = skuRule.RETURN_LOC };
            }
            if (!string.IsNullOrEmpty(skuRule.RETURN_ZONE))
            {
                return new ReturnLocInfo { ZoneId = skuRule.RETURN_ZONE };
            }
            return null;
        }
    }

    /// <summary>
    /// Holds either a location or only a zone. ZoneId is filled in later from the location when the
    /// zone step needs it.
    /// </summary>
    public class ReturnLocInfo
    {
        public string LocId { get; set; }
        public string ZoneId { get; set; }
    }
}
