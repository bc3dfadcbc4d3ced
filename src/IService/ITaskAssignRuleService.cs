/*
 * Declares search, edit, delete, save and export of task assignment rules and their details,
 * together with a stateful side that assigns tasks. Init loads a rule either from a rule-detail
 * entity or from a rule id. SetUserId, SetStockupsTask, SetOptions and IsIncludeAllWarehouseTask
 * hand values to the instance. AssignTask takes only optional arguments, so those stored values
 * are its other input.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Interface;

namespace SCM.WMS7.Service.IService
{
    public interface ITaskAssignRuleService
    {

        #region 查询

        /// <summary>
        /// 根据查询条件获取 任务分配规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TaskAssignRuleQueryDTO> GetTaskAssignRuleQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 根据查询条件获取任务分配规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TaskAssignRuleDetailQueryDTO> GetTaskAssignRuleDetailQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 根据ID获取任务分配规则
        /// </summary>
        /// <param name="taskAssignRuleID"></param>
        /// <returns></returns>
        TaskAssignRuleEditDTO GetTaskAssignRuleEdit(string taskAssignRuleID);

        #endregion

        /// <summary>
        /// 根据唯一标识删除任务分配规则
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteTaskAssignRule(List<string> ids);

        /// <summary>
        /// 创建：任务分配规则
        /// </summary>
        /// <param name="taskAssignRuleEdit"></param>
        /// <returns></returns>
        bool SaveTaskAssignRule(TaskAssignRuleEditDTO taskAssignRuleEdit);

        /// <summary>
        /// Export returns edit DTOs rather than query DTOs, so each row has the full editable
        /// shape.
        /// </summary>
        List<TaskAssignRuleEditDTO> GetTaskAssignRuleExportDatas(SearchParameters searchParameters);

        /// <summary>
        /// 初始化自动分派组任务规则
        /// </summary>
        /// <param name="ruleDetail"></param>
        void Init(task_assign_rule_detail ruleDetail);

        /// <summary>
        /// 初始化自动分派组任务规则
        /// </summary>
        /// <param name="taskAssignRuleId"></param>
        void Init(string taskAssignRuleId);

        /// <summary>
        /// Both arguments default to null, so the call can be made with no arguments.
        /// </summary>
        void AssignTask(string taskOrderType = null, SearchParameters taskSearch = null);
        void SetUserId(string userId);

        /// <summary>
        /// A settable property, unlike the Set methods, so it can be read back after it is set.
        /// </summary>
        bool IsIncludeAllWarehouseTask { get; set; }

        void SetStockupsTask(List<v_shipping_stockup_assign_task> tasks);

        /// <summary>
        /// Takes the same order type and search as AssignTask, so a count can use the same filter.
        /// </summary>
        int GetAlreadyTaskCount(string taskOrderType, SearchParameters taskSearch);

        void SetOptions(AssignTaskByUserLisenseOptions taskOptions);
    }

}
