/*
 * Computes a score as a decimal from CalculateScoreDataDTO. The factory returns the calculator
 * that matches a ScoringWay, which lets callers choose the scoring rule at run time.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore
{
    /// <summary>
    /// 计算评分
    /// </summary>
    public interface ICalculateScore
    {
        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="calculateData">计算评分过程中使用的数据</param>
        /// <returns></returns>
        decimal Calculate(CalculateScoreDataDTO calculateData);
    }

    public interface ICalculateScoreFactory
    {
        ICalculateScore Create(ScoringWay scoringWay);
    }
}
