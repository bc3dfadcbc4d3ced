/*
 * Adds to the task scheduler rule-data contract a GetDetail method returning one detail for a
 * given guId.
 */
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;



namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface ITaskSchedulerRuleRelatedData : IRuleRelatedData<task_scheduler_rule, task_scheduler_rule_detail>
    {
        task_scheduler_rule_detail GetDetail(string guId);
    }
}
