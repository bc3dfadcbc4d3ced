/*
 * Extends the single-rule cache, which has no detail type, for wh_kpi_rule. It adds two child
 * lists: the deduct point rows and the time effectiveness rows.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule.WhKpi
{
    public interface IWhKpiRuleRelatedData : IRuleRelatedData<wh_kpi_rule>
    {
        /// <summary>
        /// 获取扣分明细
        /// </summary>
        List<wh_kpi_rule_deduct_point> GetDeductPoints();

        /// <summary>
        /// 获取时效明细
        /// </summary>
        List<wh_kpi_rule_time_effectiveness> GetTimeEffectiveness();
    }
}
