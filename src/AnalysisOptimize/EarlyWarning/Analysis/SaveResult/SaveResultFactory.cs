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
    }
}
