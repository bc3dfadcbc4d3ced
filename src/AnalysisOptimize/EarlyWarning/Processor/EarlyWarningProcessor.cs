/*
 * Runs the automatic handling set on each line of one early-warning rule. Init registers the rule
 * id in the shared cache, and Execute then walks the rule's detail lines, having ProcessFactory
 * build and run the action for each line.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor
{
	public class EarlyWarningProcessor : IEarlyWarningProcessor
	{
		private readonly IWmsWorkContext unity;
		private readonly ICacheEarlyWarningRuleRelatedData relatedData;
		private readonly ProcessFactory processFactory;

		public EarlyWarningProcessor(IWmsWorkContext unity, ICacheEarlyWarningRuleRelatedData relatedData, ProcessFactory processFactory)
		{
			this.unity = unity;
			this.relatedData = relatedData;
			this.processFactory = processFactory;
		}

		public void Init(string ruleId)
		{
			this.relatedData.Register(ruleId);
		}

		public void Execute()
		{
			foreach (early_warning_rule_detail ruleDetail in this.relatedData.GetDetails())
			{
				// Lines without a PROCESS_MODE have no action; skipping them keeps the factory
				// from throwing on an empty mode.
				if (ruleDetail.PROCESS_MODE.IsEmpty())
				{
					continue;
				}

				IProcess process = processFactory.Create(ruleDetail);
				process.Execute();
			}
		}
	}
}
