using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Rule sets with numbered detail lines. GetMaxLineId supports allocating the next line number.
    /// </summary>
    public interface ITaskAssignRuleSettingService
    {
        /// <summary>
        /// 搜索规则
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_assign_rule_set> Search(SearchParameters search);

        /// <summary>
        /// 搜索明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_assign_rule_set_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        task_assign_rule_set Get(string ruleId);
        
        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="editDto"></param>
        void Create(TaskAssignRuleSetEditDTO editDto);

        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(TaskAssignRuleSetEditDTO editDto);

        /// <summary>
        /// 明细
        /// </summary>
        task_assign_rule_set_detail Detail { get; }

        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        task_assign_rule_set_detail GetDetail(string guid);

        /// <summary>
        /// 获取指定规则的明细
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        List<task_assign_rule_set_detail> GetDetails(string ruleId);

        /// <summary>
        /// 创建规则明显
        /// </summary>
        /// <param name="editDto"></param>
        string CreateDetail(TaskAssignRuleSetDetailEditDTO editDto);

        /// <summary>
        /// 编辑规则明细
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(TaskAssignRuleSetDetailEditDTO editDto);

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 删除指定规则的明细
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="ruleId"></param>
        void DeleteDetails(string ruleId);

        /// <summary>
        /// 获取规则下的最大行号
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        decimal GetMaxLineId(string ruleId);
    }
}
