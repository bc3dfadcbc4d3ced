/*
 * Extends the rule-and-details cache for location converge rules with two lookups. Each takes one
 * detail row and returns the order or customer constraints attached to it.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocConvergeRuleData : IRuleRelatedData<location_converge_rule, location_converge_rule_detail>
    {
        List<constraints_detail> GetDetailOrderConstraints(location_converge_rule_detail detail);
        List<constraints_detail> GetDetaiCustomerConstraints(location_converge_rule_detail detail);
    }
}
