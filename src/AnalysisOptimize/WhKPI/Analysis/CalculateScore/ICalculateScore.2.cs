/*
 * Declares a score calculation from CalculateScoreDataDTO to decimal. A factory chooses the
 * implementation by ScoringWay.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    public interface ICalculateScore
    {
        decimal Calculate(CalculateScoreDataDTO calculateData);
    }
    
    public interface ICalculateScoreFactory
    {
        ICalculateScore Create(ScoringWay scoringWay);
    }
}
