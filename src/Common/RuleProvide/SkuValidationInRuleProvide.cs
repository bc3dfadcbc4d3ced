/*
 * Resolves the inbound validation rule for a SKU on a receipt and turns it into an allowed
 * over-receipt quantity. InitSku and InitOrder register data with the shared caches and clear the
 * cached rule; GetRule picks a rule once both caches build a DTO, and GetExcessQty applies its
 * overage percent.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.WMS7.IService.Common.RuleProvide;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.Common.RuleProvide
{
    public class SkuValidationInRuleProvide : ISkuValidationInRuleProvide
    {
        private readonly IWmsWorkContext unity;
        private readonly CacheReceiptRelatedData relatedData;
        private readonly CacheOwnerInfo ownerInfo;
        private readonly InboundFunction function;
        /// <summary>
        /// Cached result of GetRule, cleared by every InitSku and InitOrder call.
        /// </summary>
        private validation_in_rule_detail rule;
        private string ownerId;

        public SkuValidationInRuleProvide(IWmsWorkContext unity, CacheReceiptRelatedData relatedData,
            CacheOwnerInfo ownerInfo, InboundFunction function)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.ownerInfo = ownerInfo;
            this.function = function;
        }

        public void InitSku(string ownerId, string skuId, string skuOwnerId = null)
        {
            this.ownerId = ownerId;
            // A missing SKU owner falls back to the owner, while ownerId itself is kept for the
            // owner-level rule lookup.
            if (string.IsNullOrEmpty(skuOwnerId))
            {
                skuOwnerId = ownerId;
            }
            this.ownerInfo.RegisterSku(skuOwnerId, skuId);
            Reset();
        }

        public void InitOrder(string receiptId)
        {
            relatedData.Register(receiptId);
            Reset();
        }

        public validation_in_rule_detail GetRule(List<receipt_detail> details)
        {
            // Computed only when nothing is cached; a null filter result is not kept, so the next
            // call retries. Later calls return the cached rule even for different details.
            if (rule == null && ownerInfo.BuildDTO() != null && relatedData.BuildDTO() != null)
            {
                var rules = GetInRules();
                rule = function.ValidationInOrderAndSkuFilter(unity, rules, relatedData.BuildDTO(),
                    ownerInfo.BuildDTO(), details);
            }

            return rule;
        }

        private List<validation_in_rule_detail> GetInRules()
        {
            // The SKU-level rule id wins; an empty one falls back to the rule of the owner given
            // to InitSku.
            var ruleId = ownerInfo.GetSkuRule(ownerInfo.OwnerId, ownerInfo.SkuId)?.VALIDATION_IN_RULE_ID;
            if (string.IsNullOrEmpty(ruleId))
            {
                ruleId = ownerInfo.GetOwner(ownerId)?.VALIDATION_IN_RULE_ID;
            }

            return ownerInfo.GetValidationRuleDetails(ruleId);
        }

        public decimal GetExcessQty(List<receipt_detail> details)
        {
            if (details.Count is 0)
            {
                return 0M;
            }

            var rule = GetRule(details);
            // Overage needs ASN checks and ASN overage validation enabled and a positive percent.
            // Example: expected 40 and 60 at 10 percent give 100 * 10 / 100 = 10.
            if (rule != null && rule.IS_ENABLE_ASN is "Y" && rule.IS_OVERAGE_VALIDATION_ASN is "Y")
            {
                if (rule.PERCENT_OVERAGE_ASN > 0M)
                {
                    var baseQty = GetBaseQty(details, rule);
                    return baseQty * rule.PERCENT_OVERAGE_ASN.GetValueOrDefault() / 100;
                }
            }

            return 0M;
        }

        private decimal GetBaseQty(List<receipt_detail> details, validation_in_rule_detail rule)
        {
            // The rule's benchmark picks original or expected quantity; null quantities count as
            // zero.
            if (rule.OVERAGE_BENCHMAKE is "OrderOptions_Original")
            {
                return details.Sum(n => n.ORIGINAL_QTY.GetValueOrDefault());
            }

            return details.Sum(n => n.EXPECTED_QTY.GetValueOrDefault());
        }

        private void Reset()
        {
            this.rule = null;
        }
    }
}
