/*
 * Extends the one-parameter IRuleRelatedData contract for wh_kpi_rule with getters for its
 * deduct-point rows and its time-effectiveness rows.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Cache.Rule.WhKpi
{
    public interface IWhKpiRuleRelatedData : IRuleRelatedData<wh_kpi_rule>
    {
        List<wh_kpi_rule_deduct_point> GetDeductPoints();
        List<wh_kpi_rule_time_effectiveness> GetTimeEffectiveness();
    }
}
