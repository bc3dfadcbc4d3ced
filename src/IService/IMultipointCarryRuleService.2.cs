/*
 * Declares create, read, update and delete operations for multipoint carry rules keyed by string
 * id, and for their detail lines keyed by rule id plus a decimal line id.
 */
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.WMS7Service.Base.MultiPoint;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IMultipointCarryRuleService
    {
        List<multipoint_carry_rule> Search(SearchParameters search);
        multipoint_carry_rule Get(string ruleId);
        string Create(MultiPointCarryRuleEditDTO edit);
        void Edit(MultiPointCarryRuleEditDTO edit);
        void Delete(string ruleId);
        List<multipoint_carry_rule_detail> SearchDetail(SearchParameters search);
        /// <summary>
        /// Overload of SearchDetail: a string argument selects this one, and a SearchParameters
        /// argument selects the one above.
        /// </summary>
        List<multipoint_carry_rule_detail> SearchDetail(string ruleId);
        multipoint_carry_rule_detail GetDetail(string ruleId, decimal lineId);
        decimal CreateDetail(MultiPointCarryRuleDetailEditDTO edit);
        void EditDetail(MultiPointCarryRuleDetailEditDTO edit);
        void DeleteDetail(string ruleId, decimal lineId);
        /// <summary>
        /// This DeleteDetail overload takes only the rule id, unlike the one above, which also
        /// takes a line id.
        /// </summary>
        void DeleteDetail(string ruleId);
    }
}
