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

        /// <summary>
        /// Which summary (per lot, SKU or vendor) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public ISummary Create(early_warning_rule_detail ruleDetail)
        {
            throw new System.NotSupportedException("SummaryFactory.Create is not in this tree.");
        }
    }
}
