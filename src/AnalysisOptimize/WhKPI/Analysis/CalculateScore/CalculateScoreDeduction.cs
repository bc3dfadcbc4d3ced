/*
 * Scores by deduction: the rule's assessment score minus the points worked out by a calculator
 * chosen from the rule's deduction way. The base class then applies weight and rounding. When no
 * deduction points are configured, nothing is deducted and the score is the full assessment score.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.WhKPI.Const;
using SCM.Service.WhKPI.Utility;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Const;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore.CalculateDeductionScore;
namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    public class CalculateScoreDeduction : CalculateScoreBase
    {
        protected override decimal CalculateScore(CalculateScoreDataDTO calculateData)
        {
            // ASSESSMENT_SCORE must hold a value or .Value throws; 100 minus a deduction of 15
            // gives 85 before weighting.
            return Rule.ASSESSMENT_SCORE.Value - GetDeductScore(calculateData); ;
        }

        IWhKpiRuleRelatedData ruleRelatedData;
        ICalculateDeductionScoreFatory calculateDeductionScoreFatory;

        public CalculateScoreDeduction(IWhKpiRuleRelatedData ruleRelatedData, ICalculateDeductionScoreFatory calculateDeductionScoreFatory) : base(ruleRelatedData) {
            this.ruleRelatedData = ruleRelatedData;
            this.calculateDeductionScoreFatory = calculateDeductionScoreFatory;
        }

        private decimal GetDeductScore(CalculateScoreDataDTO calculateData)
        {
            if (ruleRelatedData.GetDeductPoints().Count ==0)
            {
                return decimal.Zero;
            }
            // DEDUCTION_WAY is converted to DeductionWay, and a null result stops the calculation
            // with a business exception naming the unmatched value.
            var deductionWay = Rule.DEDUCTION_WAY.ToEnum<DeductionWay>();
            if (deductionWay == null)
            {
                throw new BusinessException("扣分方式" + Rule.DEDUCTION_WAY + "没有匹配的DeductionWay");
            }
            return calculateDeductionScoreFatory.Create(deductionWay.Value).Calculate(calculateData);
        }      
    }
}
