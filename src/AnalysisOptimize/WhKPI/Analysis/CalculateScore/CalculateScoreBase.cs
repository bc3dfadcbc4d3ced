/*
 * Computes a KPI score: a subclass supplies the raw score, and Calculate scales it by the rule's
 * assessment weight and rounds it to four decimals. Rule is fetched again from the injected rule
 * data on every access.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Extension;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    public abstract class CalculateScoreBase : ICalculateScore
    {
        private IWhKpiRuleRelatedData ruleRelatedData;

        protected wh_kpi_rule Rule { get { return ruleRelatedData.GetOrder(); } }

        public CalculateScoreBase(IWhKpiRuleRelatedData ruleRelatedData) {
            this.ruleRelatedData = ruleRelatedData;
        }

        public decimal Calculate(CalculateScoreDataDTO calculateData)
        {
            var score = this.CalculateScore(calculateData);
            // A null or non-positive weight leaves the score unweighted; a raw 80 with weight 0.3
            // gives 24.
            if (Rule.ASSESSMENT_WEIGHT > 0)
            {
                score = score * Rule.ASSESSMENT_WEIGHT.Value;
            }
            return Math.Round(score, 4);
        }

        protected abstract decimal CalculateScore(CalculateScoreDataDTO calculateData);
    }
}
