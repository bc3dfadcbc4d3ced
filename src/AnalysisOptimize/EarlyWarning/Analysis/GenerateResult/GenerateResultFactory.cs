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

        /// <summary>
        /// Which result generator (expiry date, stock age, safety stock, stale stock, contract, billing rent) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public IGenerateResult Create(early_warning_rule rule, early_warning_rule_detail ruleDetail)
        {
            throw new System.NotSupportedException("GenerateResultFactory.Create is not in this tree.");
        }
    }
}
