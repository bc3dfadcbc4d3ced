/*
 * Maps an assessment method to its KPI data generator, resolved from the work context. Accuracy
 * goes to GenerateKPIDataAccuracy and Timeliness to GenerateKPIDataTimeliness.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    public class GenerateKPIDataFactory : IGenerateKPIDataFactory
    {
        private IWmsWorkContext context;

        public GenerateKPIDataFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// One generator per assessment method: accuracy or timeliness.
        /// </summary>
        public IGenerateKPIData Create(AssessmentMethod kpiWay)
        {
            switch (kpiWay)
            {
                case AssessmentMethod.Accuracy: return context.Resolve<GenerateKPIDataAccuracy>();
                case AssessmentMethod.Timeliness: return context.Resolve<GenerateKPIDataTimeliness>();
                // Any other method throws instead of returning null. The analysis therefore stops
                // before any result is built or saved.
                default: throw new BusinessException($"考核方式{kpiWay}没有匹配的数据生成器");
            }
        }
    }
}
