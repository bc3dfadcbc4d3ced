/*
 * Scores proportionally: the rule's assessment score times the KPI result, so 100 × 0.95 gives 95,
 * before the base class weights and rounds it.
 */
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    public class CalculateScoreScoring : CalculateScoreBase
    {
        public CalculateScoreScoring(IWhKpiRuleRelatedData ruleRelatedData) : base(ruleRelatedData) { }

        protected override decimal CalculateScore(CalculateScoreDataDTO calculateData)
        {
            return Rule.ASSESSMENT_SCORE.Value * calculateData.KPIResult;
        }
    }
}
