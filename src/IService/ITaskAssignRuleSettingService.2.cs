/*
 * Declares maintenance of task assignment rule sets and their detail lines. Reads return the
 * task_assign_rule_set and task_assign_rule_set_detail entities directly, and writes take edit
 * DTOs. Details are addressed one at a time by guid or as a group by ruleId. CreateDetail returns
 * the new detail's id as a string, while CreateDetail's header counterpart Create returns nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ITaskAssignRuleSettingService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_assign_rule_set> Search(SearchParameters search);
        /// <summary>
        /// 查询详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_assign_rule_set_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// Reads one rule set by its id; reading details is split into GetDetail by guid and
        /// GetDetails by ruleId.
        /// </summary>
        task_assign_rule_set Get(string ruleId);

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="editDto"></param>
        void Create(TaskAssignRuleSetEditDTO editDto);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(TaskAssignRuleSetEditDTO editDto);

        task_assign_rule_set_detail GetDetail(string guid);

        List<task_assign_rule_set_detail> GetDetails(string ruleId);

        string CreateDetail(TaskAssignRuleSetDetailEditDTO editDto);

        void EditDetail(TaskAssignRuleSetDetailEditDTO editDto);

        /// <summary>
        /// There are three deletes. Delete removes a rule by id, DeleteDetail removes one detail by
        /// guid, and DeleteDetails takes a rule id and so targets that rule's details.
        /// </summary>
        void Delete(string ruleId);
        void DeleteDetail(string guid);
        void DeleteDetails(string ruleId);

        /// <summary>
        /// 获取指定规则的最大行Id
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        decimal GetMaxLineId(string ruleId);

        /// <summary>
        /// Exposes a single detail entity as get-only, so callers cannot assign it through this
        /// interface.
        /// </summary>
        task_assign_rule_set_detail Detail { get; }
    }
}
