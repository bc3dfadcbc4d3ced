/*
 * Lets many KPI rules share one batch of loaded data. Fill queries the rules, deduct point rows
 * and time effectiveness rows for a list of ids and groups the rows by rule id. Each later
 * Register then hands the chosen rule's share to the base cache instead of querying per rule. A
 * rule missing from the batch falls back to the inherited order field, which Reset fills from the
 * unit of work.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Cache.Rule.WhKpi
{
    public class CacheWhKpiRuleRelatedData : WhKpiRuleRelatedData
    {
        private List<wh_kpi_rule> rules;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private Dictionary<string, List<wh_kpi_rule_deduct_point>> allDeductPoint;
        private Dictionary<string, List<wh_kpi_rule_time_effectiveness>> allTimeEffectiveness;
        public CacheWhKpiRuleRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(repo)
        {
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public void Fill(List<string> ruleIds,List<wh_kpi_rule> orders = null, List<wh_kpi_rule_deduct_point> deductPoints = null, List<wh_kpi_rule_time_effectiveness> timeEffectiveness = null)
        {
            // With no ids, nothing is queried and any earlier batch stays in place.
            if (ruleIds == null || ruleIds.Count == 0)
            {
                return;
            }

            // Each list argument only acts as a switch: non-null loads that kind of row for all
            // ids, and null leaves its earlier batch untouched.
            if (orders != null)
            {
                orders = repo.GetByQuery<wh_kpi_rule>(n => ruleIds.Contains(n.KPI_RULE_ID));
                this.rules = orders;
            }

            if (deductPoints != null)
            {
                var deductPointItems = repo.GetByQuery<wh_kpi_rule_deduct_point>(n => ruleIds.Contains(n.KPI_RULE_ID));
                deductPoints = deductPointItems;
                // For example, deduct rows for ids A, A and B become {A: two rows, B: one row}; an
                // id with no rows gets no key.
                allDeductPoint = deductPointItems.GroupBy(n => n.KPI_RULE_ID).ToDictionary(n => n.Key, n => n.ToList());
            }

            if (timeEffectiveness != null)
            {
                var timeEffectivenessItems = repo.GetByQuery<wh_kpi_rule_time_effectiveness>(n => ruleIds.Contains(n.KPI_RULE_ID));
                timeEffectiveness = timeEffectivenessItems;
                allTimeEffectiveness = timeEffectivenessItems.GroupBy(n => n.KPI_RULE_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
        }
        public override void Register(string ruleId)
        {
            // Registering the current rule again keeps its data as it is.
            if (RuleId == ruleId)
            {
                return;
            }

            base.Register(ruleId);
            // Ids missing from a dictionary pass null, so those lists are loaded lazily by the
            // base getters.
            SetData(rules?.FirstOrDefault(n => n.KPI_RULE_ID == ruleId) ?? order,
                allDeductPoint == null || !allDeductPoint.ContainsKey(ruleId) ? null : allDeductPoint[ruleId],
                allTimeEffectiveness == null || !allTimeEffectiveness.ContainsKey(ruleId) ? null : allTimeEffectiveness[ruleId]
                );
        }

        /// <summary>
        /// A rule created in this unit of work and not yet committed (the one-key create adds its lines before the commit)
        /// is taken from the unit of work's pending inserts; any other rule is loaded when first read.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            order = unitOfWorkWrap.Get<wh_kpi_rule>(n => n.KPI_RULE_ID == RuleId);
        }
    }
}
