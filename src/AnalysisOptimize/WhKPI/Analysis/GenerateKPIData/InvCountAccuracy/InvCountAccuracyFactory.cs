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

        /// <summary>
        /// Which calculator (by stock, location or SKU) a calculate way names is shown nowhere: AccuracyInvCountCalculateWay
        /// holds no values and no rule column carries it.
        /// </summary>
        public InvCountAccuracyBase Create(AccuracyInvCountCalculateWay calculateWay)
        {
            throw new System.NotSupportedException("InvCountAccuracyFactory.Create is not in this tree.");
        }
    }
}
