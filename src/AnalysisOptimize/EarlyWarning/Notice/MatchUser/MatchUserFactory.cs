using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    /// <summary>
    /// Holds the work context. No create method is shown in this type.
    /// </summary>
    public class MatchUserFactory
    {
        private IWmsWorkContext context;

        public MatchUserFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
