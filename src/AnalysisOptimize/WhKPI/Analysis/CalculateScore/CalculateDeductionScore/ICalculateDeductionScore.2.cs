/*
 * Declares a deduction score calculation from CalculateScoreDataDTO to decimal. A factory chooses
 * the implementation by DeductionWay.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore.CalculateDeductionScore
{
    public interface ICalculateDeductionScore
    {
        decimal Calculate(CalculateScoreDataDTO calculateData);
    }
    
    public interface ICalculateDeductionScoreFatory
    {
        ICalculateDeductionScore Create(DeductionWay deductionWay);
    }
}
