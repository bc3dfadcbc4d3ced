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
		/// The stock action of the line's PROCESS_MODE, set up on the line; the code is the class name: the tree shows no
		/// other code ("InvHold" -> ProcessInvHold, "InvTransfer" -> ProcessInvTransfer).
		/// </summary>
		public IProcess Create(early_warning_rule_detail ruleDetail)
		{
			IProcess process;
			switch (ruleDetail.PROCESS_MODE?.ToLowerInvariant())
			{
				case "invhold": process = context.Resolve<ProcessInvHold>(); break;
				case "invtransfer": process = context.Resolve<ProcessInvTransfer>(); break;
				default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警处理方式[{0}]没有对应的处理"), ruleDetail.PROCESS_MODE));
			}
			process.Init(ruleDetail);
			return process;
		}
	}
}
