/*
 * Shared Generate for contract warnings. The subclass produces the contract result rows, and each
 * row gets the rule id and line id of the current rule detail. The list is then upcast to
 * IEarlyWarningResult for the analysis processor.
 */
using SCM.WMS7.DTO.Enum.EarlyWarning;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract
{
    /// <summary>
    /// 合同预警 基类
    /// </summary>
    public abstract class GenerateResultContractBase : GenerateResultBase
    {
        public GenerateResultContractBase(CompareProcessor compareProcessor)
            : base(compareProcessor)
        {
        }

        public override IList<IEarlyWarningResult> Generate()
        {
            var results = GenerateResult();
            BindRuleInfo(results);
            // ConvertAll builds a new list, but the rows in it are the same objects that
            // BindRuleInfo just tagged.
            return results.ConvertAll(x => (IEarlyWarningResult) x);
        }

        /// <summary>
        /// 产生预警结果
        /// </summary>
        /// <returns></returns>
        protected abstract List<early_warning_result_contract> GenerateResult();

        /// <summary>
        /// 关联规则信息
        /// </summary>
        private void BindRuleInfo(List<early_warning_result_contract> results)
        {
            // RuleDetail comes from Init, which GenerateResultFactory.Create calls before it hands
            // the generator out.
            foreach (var result in results)
            {
                result.EARLY_WARNING_RULE_ID = RuleDetail.EARLY_WARNING_RULE_ID;
                result.EARLY_WARNING_RULE_LINE_ID = RuleDetail.LINE_ID;
            }
        }
    }
}
