/*
 * Maintains wh_kpi_rule records with their time-effectiveness and deduct-point child rows, and
 * searches calc fields. Each child kind has its own Get, Search, Create, Edit and Delete, and the
 * Create methods return a string. Two get-only decimal properties expose line id values, one for
 * each child kind. Init binds a rule by id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Rule
{
    /// <summary>
    /// KPI评分规则维护
    /// </summary>
    public interface IWhKPIRuleService
    {
        decimal MaxTimeEffectivenessLineId { get; }
        decimal MaxDeductPointLineId { get; }
        void Init(string id);
        List<wh_kpi_rule> Search(SearchParameters search);
        wh_kpi_rule Get(string id);
        wh_kpi_rule_deduct_point GetDeductPoint(string id);
        wh_kpi_rule_time_effectiveness GetTimeEffectiveness(string id);

        List<wh_kpi_rule_deduct_point> SearchDeductPoint(SearchParameters search);
        List<wh_kpi_rule_time_effectiveness> SearchTimeEffectiveness(SearchParameters search);
        List<wh_kpi_calc_field> SearchCalcField(SearchParameters search);

        string Create(WhKPIRuleEditDTO entity);
        void Edit(WhKPIRuleEditDTO entity);
        void Delete(string id);

        string CreateTimeEffectiveness(WhKPIRuleTimeEffectivenessEditDTO entity);
        void EditTimeEffectiveness(WhKPIRuleTimeEffectivenessEditDTO entity);
        void DeleteTimeEffectiveness(string id);

        string CreateDeductPoint(WhKPIRuleDeductPointEditDTO entity);
        void EditDeductPoint(WhKPIRuleDeductPointEditDTO entity);
        void DeleteDeductPoint(string id);

        /// <summary>
        /// Takes an IWhKpiRuleRelatedData and returns nothing, so the data reaches other calls only
        /// through implementer state.
        /// </summary>
        void SetRelatedData(IWhKpiRuleRelatedData relatedData);
    }
}
