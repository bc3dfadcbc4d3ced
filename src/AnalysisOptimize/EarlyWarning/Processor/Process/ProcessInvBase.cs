/*
 * Base for the stock actions run on a rule line. Init stores the line. Execute loads the stock
 * results saved for that line's rule id and line id, and passes them to the subclass's Process
 * only when there is at least one.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
	public abstract partial class ProcessInvBase : IProcess
	{
		private readonly CrudRepositoryBase repo;
		protected early_warning_rule_detail RuleDetail { get; set; }

		public ProcessInvBase(CrudRepositoryBase repo)
		{
			this.repo = repo;
		}

		public void Init(early_warning_rule_detail ruleDetail)
		{
			this.RuleDetail = ruleDetail;
		}

		public void Execute()
		{
			List<early_warning_result_inv> processData = this.GetProcessData();
			// No results means nothing to act on, so Process is never called with an empty list.
			if (processData.Count == 0)
			{
				return;
			}

			Process(processData);
		}

		/// <summary>
		/// The stock results the analysis saved for this rule line.
		/// </summary>
		private List<early_warning_result_inv> GetProcessData()
		{
			var ruleId = RuleDetail.EARLY_WARNING_RULE_ID;
			var lineId = RuleDetail.LINE_ID;
			return repo.GetByQuery<early_warning_result_inv>(x => x.EARLY_WARNING_RULE_ID == ruleId && x.EARLY_WARNING_RULE_LINE_ID == lineId);
		}

		protected abstract void Process(List<early_warning_result_inv> processData);
	}
}
