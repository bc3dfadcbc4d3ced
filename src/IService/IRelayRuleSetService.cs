/*
 * Declares create, read, edit and delete for relay rule sets, keyed by a rule id, and their detail
 * rows, keyed by a guid.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IRelayRuleSetService
    {
        List<relay_rule_set> Search(SearchParameters search);

        List<relay_rule_set_detail> SearchDetail(SearchParameters search);

        relay_rule_set Get(string ruleId);

        void Create(RelayRuleSetEditDTO editDto);

        void Edit(RelayRuleSetEditDTO editDto);

        relay_rule_set_detail GetDetail(string guid);

        List<relay_rule_set_detail> GetDetails(string ruleId);

        /// <summary>
        /// Returns a string, while Create for the rule set returns nothing.
        /// </summary>
        string CreateDetail(RelayRuleSetDetailEditDTO editDto);

        void EditDetail(RelayRuleSetDetailEditDTO editDto);

        void Delete(string ruleId);

        void DeleteDetail(string guid);

        /// <summary>
        /// Takes a rule id, not a guid, so it acts at rule level, unlike DeleteDetail.
        /// </summary>
        void DeleteDetails(string ruleId);
    }
}
