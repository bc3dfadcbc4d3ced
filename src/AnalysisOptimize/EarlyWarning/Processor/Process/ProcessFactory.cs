using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
	/// <summary>
	/// Builds the process that acts on a rule detail line.
	/// </summary>
	public class ProcessFactory
	{
		private readonly IWmsWorkContext context;

		public ProcessFactory(IWmsWorkContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// Which stock action (hold or transfer) a line takes is chosen by its PROCESS_MODE, whose codes the tree shows nowhere (no
		/// column naming it), so it is not written.
		/// </summary>
		public IProcess Create(early_warning_rule_detail ruleDetail)
		{
		    throw new System.NotSupportedException("ProcessFactory.Create is not in this tree.");
		}
	}
}
