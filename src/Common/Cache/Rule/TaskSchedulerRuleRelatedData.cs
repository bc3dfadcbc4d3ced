/*
 * Binds task scheduler rules and their detail rows to the generic rule-data holder, adding no
 * members of its own.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Repository;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public class TaskSchedulerRuleRelatedData : RuleRelatedData<task_scheduler_rule, task_scheduler_rule_detail>, ITaskSchedulerRuleRelatedData
    {

    }
}
