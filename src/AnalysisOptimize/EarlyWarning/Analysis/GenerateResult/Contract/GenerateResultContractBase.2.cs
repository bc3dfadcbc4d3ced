/*
 * Narrows the result generator base to contract results, with subclasses supplying the list
 * through GenerateResult.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract
{
    /// <summary>
    /// 合约预警结果生成器基类
    /// </summary>
    public abstract class GenerateResultContractBase : GenerateResultBase
    {
        protected GenerateResultContractBase(CompareProcessor compareProcessor) : base(compareProcessor)
        {
        }

        protected abstract List<early_warning_result_contract> GenerateResult();

        /// <summary>
        /// Stamps each result with the rule id and line id of RuleDetail, tying it back to the rule
        /// line that produced it.
        /// </summary>
        void BindRuleInfo(List<early_warning_result_contract> results)
        {
            foreach (var item in results)
            {
                item.EARLY_WARNING_RULE_ID = RuleDetail.EARLY_WARNING_RULE_ID;
                item.EARLY_WARNING_RULE_LINE_ID = RuleDetail.LINE_ID;
            }
        }
    }
}
