using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Plain CRUD for task container rules, keyed by rule id.
    /// </summary>
    public interface ITaskContainerRuleService
    {
        /// <summary>
        /// 规则搜索
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<task_container_rule> Search(SearchParameters search);

        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        task_container_rule Get(string ruleId);
        
        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="editDto"></param>
        void Create(TaskContainerRuleEditDTO editDto);

        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(TaskContainerRuleEditDTO editDto);

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);
    }
}
