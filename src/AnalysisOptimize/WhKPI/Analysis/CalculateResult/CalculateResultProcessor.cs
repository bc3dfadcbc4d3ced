namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateResult
{
    /// <summary>
    /// 计算结果: the share of qualified orders in percent, (total - abnormal) / total x 100; for
    /// example 120 orders with 7 abnormal give 94.1666... The caller only asks when the total is
    /// not zero.
    /// </summary>
    public class CalculateResultProcessor : ICalculateResultProcessor
    {
        public decimal Calculate(DTO.KPIDataDTO kpiData)
        {
            return (decimal)(kpiData.TotalCount - kpiData.AbnormalCount) * 100 / kpiData.TotalCount;
        }
    }
}
