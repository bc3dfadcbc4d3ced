/*
 * Suggests a replenishment destination from the SKU's replenishment putaway rule. The rule's
 * active details are kept when they match the target usage and a replenishment strategy, and
 * usage-specific details are tried first. For each detail, a suggestion service runs over every
 * provider of the detail's location group with one request built from the preview and inventory.
 * The first location returned wins. The location filter and assigned ids must be set before the
 * call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.PutawayLocGroup;
using SCM.WMS7.Service.Common.SuggestLoc;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public class ReplenishmentSuggestLocRuleProcessor : ReplenishmentSuggestLocProcessorBase
    {
        CacheOwnerInfo ownerInfo;
        CacheRuleInfo ruleInfo;

        /// <summary>
        /// Both are set by the factory; assignLocIds may be null.
        /// </summary>
        QueryModel locConditions;
        List<string> assignLocIds;

        public ReplenishmentSuggestLocRuleProcessor(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CacheRuleInfo ruleInfo) : base(unity) {
            this.ownerInfo = ownerInfo;
            this.ruleInfo = ruleInfo;
        }

        public void SetLocConditions(QueryModel locConditions) {
            this.locConditions = locConditions;
        }

        public void SetAssignLocIds(List<string> locIds) {
            this.assignLocIds = locIds;
        }

        public override string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null)
        {
            var skuInfo = ownerInfo.GetSkuRule(this.SkuRep.OWNER_ID, this.SkuRep.SKU_ID); 
            var ruleId = skuInfo?.REP_PUTAWAY_RULE_ID;
            // Returns null when the SKU has no rule entry or no replenishment rule id.
            if (string.IsNullOrEmpty(ruleId))
            {
                return null;
            }

            var rule = ruleInfo.GetPutawayRule(ruleId);
            // An inactive or missing rule also yields null.
            if (rule == null || rule.IS_ACTIVE != "Y")
            {
                return null;
            }

            var ruleDetails = ruleInfo.GetPutawayRuleDetails(ruleId).Where(n =>
            {
                // LOC_USAGE_SC is a comma list matched exactly without trimming. For example,
                // "A,B" matches usage B, and an empty value matches any usage.
                return n.IS_ACTIVE == "Y"
                    && (string.IsNullOrEmpty(n.LOC_USAGE_SC) || n.LOC_USAGE_SC.Split(',').Contains(this.SkuRep.TO_LOC_USAGE))
                    && ruleInfo.GetPutawayStrategy(n.PUTAWAY_STRATEGY_ID)?.BUSINESS_TYPE == PutawayBusinessType.Replenishment.OrdinalCode();
            }).OrderBy(n =>
            {
                // Key 0 puts usage-specific details ahead of generic ones; OrderBy is stable, so
                // the original order holds within each group.
                return string.IsNullOrEmpty(n.LOC_USAGE_SC) ? 1 : 0;
            }).ToList();

            // SkuOwnerId comes from the SKU rule while OwnerId comes from the preview; an explicit
            // packId overrides the preview's pack.
            var inputParams = new SuggestLocRequestDTO
            {
                SkuOwnerId = skuInfo.OWNER_ID,
                SkuId = skuInfo.SKU_ID,
                OwnerId = preView.OWNER_ID,
                LpnId = inv.LPN_ID,
                KeyLot = inv.KEY_LOT,
                PackId = packId ?? preView.PACK_ID,
                putawaySuggestLocFilter = locConditions,
                AssignLocIds = assignLocIds,
                IsKeepLocInvData = true
            };
            // Without a key lot, lot attributes are copied from the inventory row.
            if (string.IsNullOrEmpty(inputParams.KeyLot))
            {
                inputParams.Lot = new LotAttributeDTO();
                inputParams.Lot.Extend(inv);
            }

            foreach (var ruleDetail in ruleDetails)
            {
                // The strategy lookup cannot be null here, because the filter above required its
                // BUSINESS_TYPE to match.
                var suggestLocService = PutawaySuggestLocFactory.CreateInstace(unity, ruleInfo.GetPutawayStrategy(ruleDetail.PUTAWAY_STRATEGY_ID).BUSINESS_TYPE);
                suggestLocService.SetOptions(options);

                // An empty LOC_GROUP_MODE resolves the group under the default LocGroupMode name.
                var putawayLocGroup = unity.Resolve<IPutawayLocGroup>(string.IsNullOrEmpty(ruleDetail.LOC_GROUP_MODE) ? default(LocGroupMode).ToString() : ruleDetail.LOC_GROUP_MODE);
                putawayLocGroup.SetPTOptions(new PutawayOptions { PutawayType = PtType.Replenishment.Code(), Rule = ruleDetail });
                putawayLocGroup.Init();

                foreach (var provider in putawayLocGroup)
                {
                    suggestLocService.SetRule(ruleDetail);
                    suggestLocService.SetPutawayLocGroup(provider);

                    var locIds = suggestLocService.CalcSuggestLocIds(inputParams);
                    // The first non-empty result ends the search, so later providers and details
                    // are not tried.
                    if (locIds.Count > 0)
                    {
                        return locIds.First();
                    }
                }
            }

            // Reached when no detail or provider produced a location.
            return null;
        }
    }
}
