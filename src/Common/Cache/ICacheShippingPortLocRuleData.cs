/*
 * Exit-assign rule cache: Register takes the rule id and an optional detail filter, then GetRule
 * and GetDetails return the rule and its rows.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheShippingPortLocRuleData
    {
        string RuleId { get; }

        void Register(string ruleId, Expression<Func<exit_assign_rule_detail, bool>> detailsFilter = null);

        exit_assign_rule GetRule();

        List<exit_assign_rule_detail> GetDetails();

        /// <summary>
        /// Constraints are fetched per detail line id and split into order, location and SKU kinds.
        /// </summary>
        List<constraints_detail> GetOrderConstraints(decimal lineId);
        List<constraints_detail> GetLocConstraints(decimal lineId);
        List<constraints_detail> GetSkuConstraints(decimal lineId);
    }
}
