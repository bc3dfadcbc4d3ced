/*
 * Picks the time-effectiveness detail that applies to an order. Details are tried in the order the
 * rule data returns them, and the first match wins. A detail with no constraint id, or whose id
 * has no loaded constraint lines, matches every order. Otherwise its constraint lines become a
 * search query that is tested against the order. The constraint lines of all details are loaded in
 * one call on first use and kept for later orders.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.MatchTimelinessDetail
{
    public class MatchTimelinessDetailProcessor : IMatchTimelinessDetailProcessor
    {
        private IWhKpiRuleRelatedData ruleRelatedData;
        private IConstraintService constraintService;
        /// <summary>
        /// Keyed by CONSTRAINT_ID. It stays null until the Constraints getter fills it once.
        /// </summary>
        private Dictionary<string, List<constraints_detail>> constraints;

        public MatchTimelinessDetailProcessor(IWhKpiRuleRelatedData ruleRelatedData, IConstraintService constraintService)
        {
            this.ruleRelatedData = ruleRelatedData;
            this.constraintService = constraintService;
        }

        private List<wh_kpi_rule_time_effectiveness> TimelinessDetails { get => ruleRelatedData.GetTimeEffectiveness(); }

        private Dictionary<string, List<constraints_detail>> Constraints
        {
            get
            {
                if (constraints == null)
                    constraints = GetConstraints();
                return constraints;
            }
        }

        public wh_kpi_rule_time_effectiveness Match(IWhKPIData order)
        {
            foreach (var timelinessDetail in TimelinessDetails)
            {
                // An unconstrained detail placed before constrained ones shadows them. With [B
                // unconstrained, A constrained], A is never reached, while with [A, B] an order
                // failing A still gets B.
                if (string.IsNullOrEmpty(timelinessDetail.ORDER_CONSTRAINTS_ID) || !Constraints.ContainsKey(timelinessDetail.ORDER_CONSTRAINTS_ID))
                    return timelinessDetail;
                // The search query is rebuilt for each order and detail; it is not cached.
                var rules = Constraints[timelinessDetail.ORDER_CONSTRAINTS_ID].ToRuleSetValue(false).ToSearchQuery();
                if (order.IsMatch(rules))
                    return timelinessDetail;
            }
            // A null result makes the timeliness generator skip the order.
            return null;
        }

        private Dictionary<string, List<constraints_detail>> GetConstraints()
        {
            var constraintIds = TimelinessDetails.Where(x => !string.IsNullOrEmpty(x.ORDER_CONSTRAINTS_ID)).Select(x => x.ORDER_CONSTRAINTS_ID).ToList();
            // With no constraint ids, the service is not called and an empty map is returned.
            if (constraintIds.Any())
                return constraintService.GetDetailsByIds(constraintIds).GroupBy(x => x.CONSTRAINT_ID).ToDictionary(x => x.Key, x => x.ToList());
            return new Dictionary<string, List<constraints_detail>>();
        }
    }
}
