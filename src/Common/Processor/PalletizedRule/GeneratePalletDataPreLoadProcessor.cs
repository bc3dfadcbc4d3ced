/*
 * Loads, ahead of use, the owner, SKU, pack and palletized-rule data needed for a set of receipt
 * detail lines, then answers the rule for any one line from memory. Init stores the lines. PreLoad
 * registers their owners and SKUs with the owner cache and their pack ids with the pack service,
 * then queries the rules the lines resolve to. GetRule looks a line's rule up in that loaded list,
 * which only PreLoad assigns, so the calls must run in the order Init, PreLoad, GetRule.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    /// <summary>
    /// 数据预加载
    /// </summary>
    public class GeneratePalletDataPreLoadProcessor : IGeneratePalletDataPreLoadProcessor
    {
        private CrudRepositoryBase repo;
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;

        private List<receipt_detail> details;
        private List<palletized_rule> rules;

        public GeneratePalletDataPreLoadProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService)
        {
            this.repo = repo;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
        }

        public void Init(List<receipt_detail> details)
        {
            this.details = details;
        }

        public void PreLoad()
        {
            PrepareOwnerSku();
            PreparePack();
            // PrepareRule resolves rule ids through ownerInfo, so it runs only after the owners
            // and SKU rules have been added to it.
            PrepareRule();
        }

        public palletized_rule GetRule(receipt_detail detail)
        {
            var ruleId = GetRuleId(GetOwnerId(detail), detail.SKU_ID);
            // Returns null when the line resolves to no rule id, or when no loaded rule has that
            // id.
            return rules.Find(x => x.PALLETIZED_RULE_ID == ruleId);
        }

        private void PrepareOwnerSku()
        {
            var ownerIdArr = details.Select(x => x.OWNER_ID).Distinct().ToArray();
            ownerInfo.AddOwners(ownerIdArr, false);
            foreach (var one in details.GroupBy(x => x.OWNER_ID))
            {
                var skuIdArr = one.Select(x => x.SKU_ID).Distinct().ToArray();
                ownerInfo.AddSkuRules(one.Key, skuIdArr);
                ownerInfo.AddSkuUdfs(one.Key, skuIdArr);
            }
        }

        private void PreparePack()
        {
            var packIds = details.Select(x => x.PACK_ID).Distinct().ToList();
            skuPackService.Register2(packIds);
        }

        private void PrepareRule()
        {
            // A line whose SKU and owner both lack a rule id adds an empty or null id here; the
            // query then simply matches nothing for it.
            var ruleIds = details.Select(x => GetRuleId(GetOwnerId(x), x.SKU_ID)).Distinct().ToList();
            rules = repo.GetByQuery<palletized_rule>(x => ruleIds.Contains(x.PALLETIZED_RULE_ID), true, false).ToList();
        }

        private string GetRuleId(string ownerId, string skuId)
        {
            // A SKU-level rule id wins, and only an empty one falls back to the owner's: an empty
            // SKU rule and an owner rule R1 give R1.
            var ruleId = ownerInfo.GetSkuRule(ownerId, skuId)?.PALLETIZED_RULE_ID;
            if (ruleId.IsEmpty())
            {
                ruleId = ownerInfo.GetOwner(ownerId, false)?.PALLETIZED_RULE_ID;
            }
            return ruleId;
        }

        private string GetOwnerId(receipt_detail detail)
        {
            if (!detail.SKU_OWNER_ID.IsEmpty())
            {
                return detail.SKU_OWNER_ID;
            }
            return detail.OWNER_ID;
        }
    }
}
