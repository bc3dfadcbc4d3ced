/*
 * Declares a single calculation that turns a KPIDataDTO into a decimal result.
 */
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateResult
{
    public interface ICalculateResultProcessor
    {
        decimal Calculate(KPIDataDTO kpiData);
    }
}
