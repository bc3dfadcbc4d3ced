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
        /// The calculator of the calculate way; the code is the class name: the tree shows no other code
        /// (Inv -> InvCountAccuracyInv, Loc -> InvCountAccuracyLoc, Sku -> InvCountAccuracySku).
        /// </summary>
        public InvCountAccuracyBase Create(AccuracyInvCountCalculateWay calculateWay)
        {
            switch (calculateWay)
            {
                case AccuracyInvCountCalculateWay.Inv: return context.Resolve<InvCountAccuracyInv>();
                case AccuracyInvCountCalculateWay.Loc: return context.Resolve<InvCountAccuracyLoc>();
                default: return context.Resolve<InvCountAccuracySku>();
            }
        }
    }
}
