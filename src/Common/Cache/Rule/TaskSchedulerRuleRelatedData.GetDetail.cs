/*
 * Caches a task scheduler rule and its detail rows through the base class, matched on
 * TASK_SCHEDULER_RULE_ID, and adds lookup of one detail by GUID among the cached details.
 */
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    /// <summary>
    /// 任务调度规则缓存
    /// </summary>
    public class TaskSchedulerRuleRelatedData : RuleRelatedDataBase<task_scheduler_rule, task_scheduler_rule_detail>, ITaskSchedulerRuleRelatedData
    {
        public TaskSchedulerRuleRelatedData(CrudRepositoryBase repo) : base(repo) { }

        protected override string RuleIdField => "TASK_SCHEDULER_RULE_ID";

        public task_scheduler_rule_detail GetDetail(string guId)
        {
            // Returns null when no detail has that GUID.
            return GetDetails().FirstOrDefault(f => f.GUID == guId);
        }
    }

    public class CacheTaskSchedulerRuleRelatedData : TaskSchedulerRuleRelatedData
    {
        public CacheTaskSchedulerRuleRelatedData(CrudRepositoryBase repo) : base(repo) { }
    }
}
