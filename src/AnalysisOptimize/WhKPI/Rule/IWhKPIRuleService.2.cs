/*
 * Declares the service for wh_kpi_rule records and their time-effectiveness and deduct-point rows.
 * It offers Init by id, gets and searches, create, edit and delete at each level, and a search of
 * calculation fields. SetRelatedData supplies an IWhKpiRuleRelatedData instance.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Rule
{
    public interface IWhKPIRuleService
    {
        /// <summary>
        /// Both Max…LineId properties expose a line number as a decimal, one for each detail kind.
        /// </summary>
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

        void SetRelatedData(IWhKpiRuleRelatedData relatedData);
    }
}
