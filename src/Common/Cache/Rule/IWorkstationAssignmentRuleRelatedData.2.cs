/*
 * Extends the rule-and-details cache for workstation assignment rules with sort rows, either every
 * sort row or only those of one detail line id.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IWorkstationAssignmentRuleRelatedData : IRuleRelatedData<workstation_assignment_rule, workstation_assignment_rule_detail>
    {
        List<workstation_assignment_rule_sort> GetDetailSorts();

        List<workstation_assignment_rule_sort> GetDetailSorts(decimal lineId);
    }
}
