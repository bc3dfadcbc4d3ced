/*
 * Declares the SKU mutex rule service contract: search, get, create, edit and delete rules and
 * their detail lines.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuMutexRuleService
    {
        List<sku_mutex_rule> Search(SearchParameters searchParameters);

        List<sku_mutex_rule_detail> SearchDetail(SearchParameters searchParameters);

        sku_mutex_rule Get(string ruleId);

        sku_mutex_rule_detail GetDetail(string guid);

        /// <summary>
        /// Details are fetched and deleted in bulk by rule id, or one at a time by guid.
        /// </summary>
        List<sku_mutex_rule_detail> GetDetails(string ruleId);

        void Create(SkuMutexRuleEditDTO rule);

        void Edit(SkuMutexRuleEditDTO rule);

        void Delete(string ruleId);

        /// <summary>
        /// Returns a string, whereas Create returns nothing.
        /// </summary>
        string CreateDetail(SkuMutexRuleDetailEditDTO ruleDetail);

        void EditDetail(SkuMutexRuleDetailEditDTO ruleDetail);

        void DeleteDetail(string guid);

        void DeleteDetails(string ruleId);

        decimal GetMaxLineId(string constraintId);
    }
}
