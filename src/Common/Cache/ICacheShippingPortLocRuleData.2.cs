/*
 * Caches one exit-assignment rule. A caller registers the rule id, optionally with a filter on its
 * detail rows, and then reads the rule header, its detail rows and, for a given detail line id,
 * that line's order, location or SKU constraints.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheShippingPortLocRuleData
    {
        string RuleId { get; }

        void Register(string ruleId, Expression<Func<exit_assign_rule_detail, bool>> detailsFilter = null);

        exit_assign_rule GetRule();

        List<exit_assign_rule_detail> GetDetails();

        List<constraints_detail> GetOrderConstraints(decimal lineId);

        List<constraints_detail> GetLocConstraints(decimal lineId);

        List<constraints_detail> GetSkuConstraints(decimal lineId);
    }
}
