/*
 * Sets each analysis line's ABC weighting to its SKU's cost price and records the SKU's current
 * ABC value, both read from sku_rule. Analysis loads the matching sku_rule rows once for the whole
 * list, then writes the two fields onto each line in place. SetParam only stores the order, rule
 * and rule details.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService.ABCAnalysisService;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
    public class AnlysisBySkuPriceService : IABCAnalysisAnalysisService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        abc_analysis order;
        abc_rule rule;
        abc_rule_detail[] ruleDetails;

        public AnlysisBySkuPriceService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        public void SetParam(abc_analysis order, abc_rule rule, abc_rule_detail[] ruleDetails)
        {
            this.order = order;
            this.rule = rule;
            this.ruleDetails = ruleDetails;
        }
        public void Analysis(List<abc_analysis_detail> details)
        {
            CalcAbcWeight(details);
        }
        private void CalcAbcWeight(List<abc_analysis_detail> details)
        {
            // The query filters the owner set and the SKU set separately, so for lines (O1, S1)
            // and (O2, S2) it can also return (O1, S2). The exact-pair match below ignores such
            // rows.
            var skuRules = BuildSkuRule(details);
            details.ForEach(n =>
            {
                var skuRule = skuRules.FirstOrDefault(s => s.OWNER_ID == n.SKU_OWNER_ID && s.SKU_ID == n.SKU_ID);
                // When no sku_rule matches, both fields become null rather than keeping their
                // earlier values.
                n.ABC_WEIGHTING = skuRule?.COST_PRICE;
                n.ORIGINAL_SKU_ABC = skuRule?.ABC_VALUE;
            });
        }
        private List<sku_rule> BuildSkuRule(List<abc_analysis_detail> details)
        {
            var ownerIds = details.Select(n => n.SKU_OWNER_ID).Distinct().ToArray();
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
            var skuRules = repo.GetByQuery((sku_rule n) => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID), true, true).ToList();
            return skuRules;
        }
    }
}
