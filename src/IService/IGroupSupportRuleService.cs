using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 集团总库支持规则服务
    /// </summary>
    public interface IGroupSupportRuleService
    {

        // GroupSupportRule

        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="editModel"></param>
        /// <returns></returns>
        string Create(GroupSupportRuleEditDTO editModel);
        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ids"></param>
        void Delete(List<string> ids);
        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="editModel"></param>
        void Edit(GroupSupportRuleEditDTO editModel);
        /// <summary>
        /// 查询规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<group_support_rule> Search(SearchParameters searchParameters);
        /// <summary>
        /// 通过ID获取规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        group_support_rule GetRuleById(string id);

        // GroupSupportStrategy
        /// <summary>
        /// 创建策略
        /// </summary>
        /// <param name="editStrategyModel"></param>
        /// <returns></returns>
        string CreateStrategy(GroupSupportStrategyEditDTO editStrategyModel);

        /// <summary>
        /// 删除策略
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        void DeleteStrategy(string id, List<int> lineIds);
        /// <summary>
        /// 编辑策略
        /// </summary>
        /// <param name="editStrategyModel"></param>
        void EditStrategy(GroupSupportStrategyEditDTO editStrategyModel);
        /// <summary>
        /// 查询策略
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<group_support_strategy> SearchStrategy(SearchParameters searchParameters);

        /// <summary>
        /// 根据ID获取策略
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        group_support_strategy GetStrategyById(string id, int lineId);

        /// <summary>
        /// Rule overloads: one takes an id, the other an already loaded entity.
        /// </summary>
        void SetGroupSupportRule(string id);

        void SetGroupSupportRule(group_support_rule groupSupportRule);

        /// <summary>
        /// Strategies can be set three ways: by rule id and strategy name, by entity, or by rule id
        /// and int lineId.
        /// </summary>
        void SetGroupSupportStrategy(string ruleId, string strategyName);

        void SetGroupSupportStrategy(group_support_strategy groupSupportStrategy);

        void SetGroupSupportStrategy(string id, int lineId);
    }
}
