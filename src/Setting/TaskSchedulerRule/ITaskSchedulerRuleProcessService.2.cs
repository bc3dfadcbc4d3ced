/*
 * Declares task scheduler rule upkeep. Rules, details and strategies can each be searched, rules
 * and details have create, edit and delete, details are addressed by guid, and GenerateMaxLineId
 * returns a decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.TaskSchedulerRule
{
    public interface ITaskSchedulerRuleProcessService
    {
        void Init(string taskSchedulerRuleId);
        List<task_scheduler_rule> Search(SearchParameters searchParameters);
        List<task_scheduler_rule_detail> SearchDetail(SearchParameters searchParameters);
        List<task_scheduler_rule_strategy> SearchStrategy(SearchParameters searchParameters);
        task_scheduler_rule Get(string id);
        List<task_scheduler_rule_detail> GetDetails(string id);
        task_scheduler_rule_detail GetDetail(string guid);
        string Create(TaskSchedulerRuleEditDTO entity);
        void Edit(TaskSchedulerRuleEditDTO entity);
        void Delete(string id);
        string CreateDetail(TaskSchedulerRuleDetailEditDTO detailEntity);
        void EditDetail(TaskSchedulerRuleDetailEditDTO detailEntity);
        void DeleteDetail(string id, string guid);
        decimal GenerateMaxLineId();

        /// <summary>
        /// Takes a whole list of detail edit DTOs, so execution sequence numbers are adjusted
        /// together in one call.
        /// </summary>
        void AdjustProcessExecuteSeqNo(List<TaskSchedulerRuleDetailEditDTO> rules);
    }
}
