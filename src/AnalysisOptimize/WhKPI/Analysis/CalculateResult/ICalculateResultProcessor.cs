namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateResult
{
    /// <summary>
    /// 计算结果
    /// </summary>
    public interface ICalculateResultProcessor
    {
        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="kpiData">指标数据</param>
        /// <returns></returns>
        decimal Calculate(DTO.KPIDataDTO kpiData);
    }
}
