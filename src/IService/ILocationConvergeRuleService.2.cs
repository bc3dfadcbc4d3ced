/*
 * Defines the operations on location converge rules and their detail lines. A rule is keyed by a
 * rule id, and each detail by its own guid while also belonging to a rule. Lists come back as
 * entity lists from dynamic search parameters, and writes go in as edit DTOs. Details can be
 * removed one at a time (DeleteDetail) or all at once for a rule (DeleteDetails).
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 活动区汇聚规则
    /// </summary>
    public interface ILocationConvergeRuleService
    {
        List<location_converge_rule> Search(SearchParameters search);

        List<location_converge_rule_detail> SearchDetail(SearchParameters search);
        
        location_converge_rule Get(string ruleId);
        
        void Create(LocationConvergeRuleEditDTO editDto);
        
        void Edit(LocationConvergeRuleEditDTO editDto);
        
        location_converge_rule_detail GetDetail(string guid);

        List<location_converge_rule_detail> GetDetails(string ruleId);

        string CreateDetail(LocationConvergeRuleDetailEditDTO editDto);
        
        void EditDetail(LocationConvergeRuleDetailEditDTO editDto);

        void Delete(string ruleId);

        void DeleteDetail(string guid);
        
        void DeleteDetails(string ruleId);

        /// <summary>
        /// Returns a decimal computed for a single rule id rather than for a single detail.
        /// </summary>
        decimal GetMaxLineId(string ruleId);

        /// <summary>
        /// Takes only a rule id and returns nothing, so any effect stays inside the implementing
        /// instance.
        /// </summary>
        void Init(string ruleId);
    }
}
