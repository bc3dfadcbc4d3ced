/*
 * The parameterless Generate returns a KPIDataDTO, so its inputs must come from the implementer.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    /// <summary>
    /// 构造指标评分的数据
    /// </summary>
    public interface IGenerateKPIData
    {
        DTO.KPIDataDTO Generate();
    }
}
