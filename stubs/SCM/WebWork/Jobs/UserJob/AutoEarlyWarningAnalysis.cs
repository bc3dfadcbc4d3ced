// Stand-in for the suite's scheduled-job system (SCM.WebWork.Jobs), which can't be had: the early-warning job
// (CLASS_ID "AutoEarlyWarningAnalysis", GenerateEarlyWarningJobDataProcessor). It runs its rule as the WMS's
// early-warning service steps it: the analysis, the stock actions on its results, then the notices
// (EarlyWarningRuleAppService.Analysis, Process, Notice).
using Quantum.Framework;

namespace SCM.WebWork.Jobs.UserJob
{
    public class AutoEarlyWarningAnalysis : WarehouseRuleJob
    {
        private const string Service = "SCM.WMS7.Service.Common.ApplicationService.EarlyWarningRuleAppService, SCM.WMS7.Service";

        protected override void Run(IWmsWorkContext unity, string ruleId)
        {
            foreach (var step in new[] { "Analysis", "Process", "Notice" })
                Call(unity, Service, step, ruleId);
        }
    }
}
