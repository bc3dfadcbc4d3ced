using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Only single rules are handled, each keyed by ruleId; there is no detail level as in the
    /// other rule services.
    /// </summary>
    public interface ITaskContainerRuleService
    {
        /// <summary>
        /// 获取列表实体列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_container_rule> Search(SearchParameters search);
        /// <summary>
        /// 获取指定的规则实体
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        task_container_rule Get(string ruleId);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="editDto"></param>
        void Create(TaskContainerRuleEditDTO editDto);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(TaskContainerRuleEditDTO editDto);
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);
    }
}
