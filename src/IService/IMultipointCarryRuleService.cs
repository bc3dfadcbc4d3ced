/*
 * Declares create, read, update and delete for a multipoint carry rule header keyed by rule id,
 * and for its detail rows keyed by rule id plus a decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IMultipointCarryRuleService
    {
        #region 主表 multipoint_carry_rule

        List<multipoint_carry_rule> Search(SearchParameters search);
        
        multipoint_carry_rule Get(string ruleId);

        string Create(MultiPointCarryRuleEditDTO edit);
        
        void Edit(MultiPointCarryRuleEditDTO edit);

        void Delete(string ruleId);

        #endregion

        #region 明细表multipoint_carry_rule_detail

        List<multipoint_carry_rule_detail> SearchDetail(SearchParameters search);

        List<multipoint_carry_rule_detail> SearchDetail(string ruleId);

        multipoint_carry_rule_detail GetDetail(string ruleId, decimal lineId);

        /// <summary>
        /// Returns a decimal, the same type as the lineId that GetDetail and DeleteDetail take.
        /// </summary>
        decimal CreateDetail(MultiPointCarryRuleDetailEditDTO edit);

        void EditDetail(MultiPointCarryRuleDetailEditDTO edit);

        void DeleteDetail(string ruleId, decimal lineId);

        /// <summary>
        /// This overload takes only the rule id, unlike the one above that also takes a line id.
        /// </summary>
        void DeleteDetail(string ruleId);

        #endregion
    }
}
