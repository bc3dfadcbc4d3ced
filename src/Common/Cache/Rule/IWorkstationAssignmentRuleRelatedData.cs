/*
 * Extends the rule-data contract for workstation assignment rules with two GetDetailSorts
 * overloads: one takes no argument, the other takes a decimal lineId.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IWorkstationAssignmentRuleRelatedData : IRuleRelatedData<workstation_assignment_rule, workstation_assignment_rule_detail>
    {
        List<workstation_assignment_rule_sort> GetDetailSorts();
        List<workstation_assignment_rule_sort> GetDetailSorts(decimal lineId);
    }
}
