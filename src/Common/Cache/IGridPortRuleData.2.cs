/*
 * Caches one grid port rule. Register takes the rule id and an optional filter on detail rows.
 * Callers then read the rule and its details, and, for a given detail line id, the customer
 * setting rows and the order or customer constraints.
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
    public interface IGridPortRuleData
    {
        string RuleId { get; }

        void Register(string ruleId, Expression<Func<grid_port_rule_detail, bool>> detailsFilter = null);

        grid_port_rule GetRule();

        List<grid_port_rule_detail> GetDetails();

        List<grid_port_rule_setting_detail> GetCustomerSettingDetails(decimal lineId);

        List<constraints_detail> GetOrderConstraints(decimal lineId);

        List<constraints_detail> GetCustomerConstraints(decimal lineId);
    }
}
