/*
 * Declares the ABC rule service. It searches, gets, creates, edits and deletes rules and their
 * detail lines. Detail lines are addressed by rule id together with a decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IABCRuleService
    {
        List<abc_rule> Search(SearchParameters searchParameters);

        List<abc_rule_detail> SearchDetail(SearchParameters searchParameters);

        abc_rule Get(string ruleId);

        List<abc_rule_detail> GetDetails(string ruleId);

        abc_rule_detail GetDetail(string ruleId, decimal lineId);

        void Create(ABCRuleEditDTO rule);

        void Edit(ABCRuleEditDTO rule);

        void Delete(string ruleId);

        /// <summary>
        /// Returns a decimal, the same type used for line ids.
        /// </summary>
        decimal CreateDetail(ABCRuleDetailEditDTO ruleDetail);

        void EditDetail(ABCRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// Removes by rule id alone, while DeleteDetail also needs a line id.
        /// </summary>
        void DeleteDetails(string ruleId);

        void DeleteDetail(string ruleId, decimal lineId);
    }
}
