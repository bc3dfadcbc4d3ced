/*
 * Grid port rule cache: Register takes the rule id and an optional detail filter; GetRule and
 * GetDetails return the rule and its rows.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IGridPortRuleData
    {
        string RuleId { get; }

        void Register(string ruleId, Expression<Func<grid_port_rule_detail, bool>> detailsFilter = null);

        grid_port_rule GetRule();

        List<grid_port_rule_detail> GetDetails();
        /// <summary>
        /// Customer setting rows and order or customer constraints are fetched per detail line id.
        /// </summary>
        List<grid_port_rule_setting_detail> GetCustomerSettingDetails(decimal lineId);

        List<constraints_detail> GetOrderConstraints(decimal lineId);

        List<constraints_detail> GetCustomerConstraints(decimal lineId);

    }
}
