using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Service;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Task assignment rules have a header and user detail lines; AssignTask acts on what Init,
    /// SetUserId, SetOptions and SetStockupsTask put on the instance.
    /// </summary>
    public interface ITaskAssignRuleService
    {
        #region 查询相关

        /// <summary>
        /// 查询任务分配规则的车间的通用查询参数 - 任务分配规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TaskAssignRuleQueryDTO> GetTaskAssignRuleQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 查询任务分配规则的车间的通用查询参数 - 用户明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<TaskAssignRuleDetailQueryDTO> GetTaskAssignRuleDetailQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 获取编辑页的数据
        /// </summary>
        /// <param name="taskAssignRuleID"></param>
        /// <returns></returns>
        TaskAssignRuleEditDTO GetTaskAssignRuleEdit(string taskAssignRuleID);

        #endregion

        #region 其他

        /// <summary>
        /// 根据主键删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DeleteTaskAssignRule(List<string> ids);

        /// <summary>
        /// 保存任务分配规则的数据
        /// </summary>
        /// <param name="taskAssignRuleEdit"></param>
        /// <returns></returns>
        bool SaveTaskAssignRule(TaskAssignRuleEditDTO taskAssignRuleEdit);

        /// <summary>
        /// 获取导出数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns> 
        List<TaskAssignRuleEditDTO> GetTaskAssignRuleExportDatas(SearchParameters searchParameters);
        #endregion

        /// <summary>
        /// Init overload that takes a rule detail entity directly.
        /// </summary>
        void Init(task_assign_rule_detail ruleDetail);
        /// <summary>
        /// Init overload that takes only the rule id.
        /// </summary>
        void Init(string taskAssignRuleId);
        /// <summary>
        /// 分配任务
        /// </summary>
        /// <param name="taskOrderType"></param>
        /// <param name="taskSearch"></param>
        void AssignTask(string taskOrderType = null, SearchParameters taskSearch = null);

        /// <summary>
        /// Sets one user id on the instance; no member here returns it.
        /// </summary>
        void SetUserId(string userId);

        /// <summary>
        /// A settable property, so its value stays on the instance across later AssignTask calls
        /// until changed.
        /// </summary>
        bool IsIncludeAllWarehouseTask { get; set; }

        /// <summary>
        /// 设置备货任务
        /// </summary>
        /// <param name="tasks"></param>
        void SetStockupsTask(List<v_shipping_stockup_assign_task> tasks);

        /// <summary>
        /// 获取任务已经打标的数量
        /// </summary>
        /// <param name="taskOrderType"></param>
        /// <param name="taskSearch"></param>
        /// <returns></returns>
        int GetAlreadyTaskCount(string taskOrderType, SearchParameters taskSearch);

        /// <summary>
        /// Takes the same options type as IUserLisenseService.SetOptions.
        /// </summary>
        void SetOptions(AssignTaskByUserLisenseOptions taskOptions);
    }
}
