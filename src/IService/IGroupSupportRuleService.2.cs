/*
 * Declares group support rules and their strategies, each with create, edit, delete, search and
 * get. Rules are addressed by a string id, and strategies by the rule id plus an int line id.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IGroupSupportRuleService
    {
        string Create(GroupSupportRuleEditDTO editModel);
        void Delete(List<string> ids);
        void Edit(GroupSupportRuleEditDTO editModel);
        List<group_support_rule> Search(SearchParameters searchParameters);
        group_support_rule GetRuleById(string id);
        string CreateStrategy(GroupSupportStrategyEditDTO editStrategyModel);
        void DeleteStrategy(string id, List<int> lineIds);
        void EditStrategy(GroupSupportStrategyEditDTO editStrategyModel);
        List<group_support_strategy> SearchStrategy(SearchParameters searchParameters);
        group_support_strategy GetStrategyById(string id, int lineId);
        #region IWmsIvasInvokeProxy 那边调WMS的WebForm的方法
        void SetGroupSupportRule(string id);

        void SetGroupSupportRule(group_support_rule groupSupportRule);

        /// <summary>
        /// SetGroupSupportStrategy takes a strategy in three ways: by rule id and strategy name, as
        /// an entity, or by rule id and int line id.
        /// </summary>
        void SetGroupSupportStrategy(string ruleId, string strategyName);

        void SetGroupSupportStrategy(group_support_strategy groupSupportStrategy);

        void SetGroupSupportStrategy(string id, int lineId);
        #endregion
    }
}
