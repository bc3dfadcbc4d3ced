/*
 * Declares the SKU mutex rule contract: rule headers keyed by rule id and detail rows keyed by
 * guid, with search, fetch, create, edit and delete for both.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuMutexRuleService
    {
        List<sku_mutex_rule> Search(SearchParameters searchParameters);
        List<sku_mutex_rule_detail> SearchDetail(SearchParameters searchParameters);

        sku_mutex_rule Get(String ruleId);
        sku_mutex_rule_detail GetDetail(String guid);

        List<sku_mutex_rule_detail> GetDetails(String ruleId);

        void Create(SkuMutexRuleEditDTO rule);
        void Edit(SkuMutexRuleEditDTO rule);
        void Delete(String ruleId);

        /// <summary>
        /// Unlike Create for the header, which returns nothing, this returns a String.
        /// </summary>
        String CreateDetail(SkuMutexRuleDetailEditDTO ruleDetail);
        void EditDetail(SkuMutexRuleDetailEditDTO ruleDetail);
        void DeleteDetail(String guid);
        /// <summary>
        /// Removes the details by rule id, whereas DeleteDetail removes one detail by its guid.
        /// </summary>
        void DeleteDetails(String ruleId);

        decimal GetMaxLineId(String constraintId);
    }
}
