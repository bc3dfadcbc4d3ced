// Stand-in for the suite's scheduled-job system (SCM.WebWork.Jobs), which can't be had: the warehouse KPI job
// (CLASS_ID "AutoAnalysisWhKPI", GenerateWhKPIJobDataProcessor), which calculates its rule through the WMS's KPI
// analysis processor (IWhKPIAnalysisProcessor: Init(ruleId), then Execute()).
using Quantum.Framework;

namespace SCM.WebWork.Jobs.UserJob
{
    public class AutoAnalysisWhKPI : WarehouseRuleJob
    {
        private const string Processor = "SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.IWhKPIAnalysisProcessor, SCM.WMS7.Service";

        protected override void Run(IWmsWorkContext unity, string ruleId)
        {
            Call(unity, Processor, "Init", ruleId);
            Call(unity, Processor, "Execute");
        }
    }
}
