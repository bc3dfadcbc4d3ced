/*
 * Computes a deduction score as a decimal from CalculateScoreDataDTO. The factory returns an
 * implementation for each DeductionWay value, so every deduction way can have its own calculator.
 */
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore.CalculateDeductionScore
{
    /// <summary>
    /// 计算扣分值
    /// </summary>
    public interface ICalculateDeductionScore
    {
        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="calculateData">计算评分过程中使用的数据</param>
        /// <returns></returns>
        decimal Calculate(DTO.CalculateScoreDataDTO calculateData);
    }

    public interface ICalculateDeductionScoreFatory
    {
        ICalculateDeductionScore Create(SCM.WMS7.DTO.Enum.DeductionWay deductionWay);
    }
}
