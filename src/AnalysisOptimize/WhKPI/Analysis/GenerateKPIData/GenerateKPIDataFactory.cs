using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    /// <summary>
    /// Builds the KPI data generator for an assessment method.
    /// </summary>
    public class GenerateKPIDataFactory : IGenerateKPIDataFactory
    {
        private IWmsWorkContext context;

        public GenerateKPIDataFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
