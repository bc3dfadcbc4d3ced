using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.TaskSchedulerRule
{
    /// <summary>
    /// Handles task scheduler rules, their details and their strategies.
    /// </summary>
    public interface ITaskSchedulerRuleProcessService
    {
        /// <summary>
        /// Loads the rule with the given id.
        /// </summary>
        void Init(string taskSchedulerRuleId);
        /// <summary>
        /// 查询方法详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_scheduler_rule> Search(SearchParameters searchParameters);
        /// <summary>
        /// 查询方法明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_scheduler_rule_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 查询策略明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_scheduler_rule_strategy> SearchStrategy(SearchParameters searchParameters);
        /// <summary>
        /// 获取方法详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        task_scheduler_rule Get(string id);
        /// <summary>
        /// 获取方法明细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<task_scheduler_rule_detail> GetDetails(string id);
        /// <summary>
        /// 获取方法分明细的详情
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        task_scheduler_rule_detail GetDetail(string guid);
        /// <summary>
        /// 新建方法
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        string Create(TaskSchedulerRuleEditDTO entity);
        /// <summary>
        /// 修改方法
        /// </summary>
        /// <param name="entity"></param>
        void Edit(TaskSchedulerRuleEditDTO entity);
        /// <summary>
        /// 删除方法
        /// </summary>
        /// <param name="id"></param>
        void Delete(string id);
        /// <summary>
        /// 新建明细
        /// </summary>
        /// <param name="detailEntity"></param>
        /// <returns></returns>
        string CreateDetail(TaskSchedulerRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 编辑明细
        /// </summary>
        /// <param name="detailEntity"></param>
        void EditDetail(TaskSchedulerRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="guid"></param>
        void DeleteDetail(string id, string guid);

        /// <summary>
        /// Line ids are decimal.
        /// </summary>
        decimal GenerateMaxLineId();

        /// <summary>
        /// Sets the execution order from the list that is passed in.
        /// </summary>
        void AdjustProcessExecuteSeqNo(List<TaskSchedulerRuleDetailEditDTO> rules);
    }
}
