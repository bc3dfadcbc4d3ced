/*
 * Picks the score calculator for a scoring way. The direct-deduction way gets the deduction
 * calculator, and every other value, including any enum member added later, gets the scoring
 * calculator. Both are resolved from the work context rather than constructed, so their
 * constructor dependencies come from there.
 */
using Autofac;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Const;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    public class CalculateScoreFactory : ICalculateScoreFactory
    {
        private IWmsWorkContext context;

        public CalculateScoreFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The direct-deduction way (K直接扣分法) deducts from the assessment score; the other way scores.
        /// </summary>
        public ICalculateScore Create(ScoringWay scoringWay)
        {
            if (scoringWay == ScoringWay.K直接扣分法)
            {
                return context.Resolve<CalculateScoreDeduction>();
            }
            return context.Resolve<CalculateScoreScoring>();
        }
    }
}
