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
	}
}
