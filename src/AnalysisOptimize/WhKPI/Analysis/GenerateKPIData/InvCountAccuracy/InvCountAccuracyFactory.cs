using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    /// <summary>
    /// Creates the stock-count accuracy handler for a rule.
    /// </summary>
    public class InvCountAccuracyFactory : IInvCountAccuracyFactory
    {
        private IWmsWorkContext context;

        public InvCountAccuracyFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
