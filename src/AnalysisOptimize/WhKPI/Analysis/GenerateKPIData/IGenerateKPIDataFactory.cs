/*
 * Returns the KPI data generator that matches an AssessmentMethod value.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    public interface IGenerateKPIDataFactory
    {
        IGenerateKPIData Create(AssessmentMethod kpiWay);
    }
}
