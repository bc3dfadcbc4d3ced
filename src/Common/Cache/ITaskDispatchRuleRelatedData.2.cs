/*
 * Adds to the rule-and-details cache for task dispatch rules a list of all rules, a single detail
 * or its sort rows by line id, and the details for any rule id.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 任务派发规则
    /// </summary>
    public interface ITaskDispatchRuleRelatedData : IRuleRelatedData<task_dispatch_rule, task_dispatch_rule_detail>
    {
        List<task_dispatch_rule> GetAll();

        task_dispatch_rule_detail GetDetail(decimal lineId);

        List<task_dispatch_rule_detail_sort> GetDetailSorts(decimal lineId);

        List<task_dispatch_rule_detail> GetDetailsById(string ruleId);
    }
}
