/*
 * Hooks early-warning analysis into generated jobs by giving GenerateJobDataProcessorBase a fixed
 * module name and the job class id AutoEarlyWarningAnalysis.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Job.Generate;
using SCM.WMS7.Service.SYS.Parameter;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule.Job
{
	public class GenerateEarlyWarningJobDataProcessor : GenerateJobDataProcessorBase
	{
		public GenerateEarlyWarningJobDataProcessor(IWmsWorkContext unity) : base(unity)
		{
		}

		protected override string GetModule()
		{
			return "预警";
		}

		protected override string GetJobClassId()
		{
			return "AutoEarlyWarningAnalysis";
		}
	}
}
