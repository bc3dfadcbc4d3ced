/*
 * Adds a lookup of one task scheduler rule detail by guid to the generic rule-and-details cache.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface ITaskSchedulerRuleRelatedData : IRuleRelatedData<task_scheduler_rule, task_scheduler_rule_detail>
    {
        task_scheduler_rule_detail GetDetail(string guId);
    }
}
