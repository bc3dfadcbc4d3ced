/*
 * Declares a parameterless generator of KPIDataDTO. A factory chooses the generator by
 * AssessmentMethod.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    public interface IGenerateKPIData
    {
        KPIDataDTO Generate();
    }
    
    public interface IGenerateKPIDataFactory
    {
        IGenerateKPIData Create(AssessmentMethod kpiWay);
    }
}
