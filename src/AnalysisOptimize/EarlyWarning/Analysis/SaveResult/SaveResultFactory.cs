using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult
{
    /// <summary>
    /// Picks the save method, inventory or contract, that matches the rule's type.
    /// </summary>
    public class SaveResultFactory
    {
        private readonly IWmsWorkContext context;

        public SaveResultFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Which result saver (inventory or contract) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public ISaveResult Create(early_warning_rule rule)
        {
            throw new System.NotSupportedException("SaveResultFactory.Create is not in this tree.");
        }
    }
}
