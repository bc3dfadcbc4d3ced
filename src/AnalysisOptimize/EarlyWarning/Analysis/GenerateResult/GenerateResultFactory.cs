using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    /// <summary>
    /// Picks the result generator that matches the rule and detail line.
    /// </summary>
    public class GenerateResultFactory
    {
        private readonly IWmsWorkContext context;

        public GenerateResultFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
