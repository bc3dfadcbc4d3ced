using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    /// <summary>
    /// Picks the summary method for a rule detail, either per lot, per sku or per vendor.
    /// </summary>
    public class SummaryFactory
    {
        private readonly IWmsWorkContext context;

        public SummaryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
