using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库分配质检规则设置
    /// </summary>
    public interface IExitAssignRuleService
    {
        /// <summary>
        /// 获取规则列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<exit_assign_rule> Search(SearchParameters search);

        /// <summary>
        /// 获取规则详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<exit_assign_rule_detail> SearchDetail(SearchParameters search);
        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        exit_assign_rule Get(string ruleId);

        /// <summary>
        /// 新建规则
        /// </summary>
        /// <param name="editDto"></param>
        void Create(ExitAssignRuleEditDTO editDto);
        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(ExitAssignRuleEditDTO editDto);
        /// <summary>
        /// 获取规则详情
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        exit_assign_rule_detail GetDetail(string guid);

        /// <summary>
        /// 获取规则详情集合
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        List<exit_assign_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// 新建规则详情
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        string CreateDetail(ExitAssignRuleDetailEditDTO editDto);
        /// <summary>
        /// 编辑规则详情
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(ExitAssignRuleDetailEditDTO editDto);

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 删除规则详情
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 删除规则详情集合
        /// </summary>
        /// <param name="ruleId"></param>
        void DeleteDetails(string ruleId);
    }
}
