/*
 * Task dispatch rule cache on the rule-and-detail contract, adding lookups of all rules, of one
 * detail and its sorts by line id, and of details by rule id.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskDispatchRuleRelatedData
        :IRuleRelatedData<task_dispatch_rule,task_dispatch_rule_detail>
    {
        List<task_dispatch_rule> GetAll();
        task_dispatch_rule_detail GetDetail(decimal lineId);
        List<task_dispatch_rule_detail_sort> GetDetailSorts(decimal lineId);
        List<task_dispatch_rule_detail> GetDetailsById(string ruleId);
    }
}
