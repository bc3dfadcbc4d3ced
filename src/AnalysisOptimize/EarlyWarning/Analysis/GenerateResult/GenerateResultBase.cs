/*
 * Holds the per-line state that the result generators share: the rule detail, the query
 * conditions, and a CompareProcessor that Init primes with the detail. The analysis processor sets
 * a generator up in this order: Init through the factory, then SetConditions, then Generate.
 */
using SCM.WMS7.DTO.Enum.EarlyWarning;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    /// <summary>
    /// 查询数据后，比较，筛选数据的抽象基类
    /// </summary>
    public abstract class GenerateResultBase : IGenerateResult
    {
        private readonly CompareProcessor compareProcessor;

        public GenerateResultBase(CompareProcessor compareProcessor)
        {
            this.compareProcessor = compareProcessor;
        }

        protected CompareProcessor CompareProcessor => compareProcessor;

        protected early_warning_rule_detail RuleDetail { get; private set; }
        /// <summary>
        /// Stays null until SetConditions is called, and GenerateResultInvBase treats null as no
        /// conditions.
        /// </summary>
        protected List<ConditionItem> Conditions { get; private set; }

        public void Init(early_warning_rule_detail ruleDetail)
        {
            RuleDetail = ruleDetail;
            compareProcessor.Init(RuleDetail);
        }

        public void SetConditions(List<ConditionItem> conditions)
        {
            Conditions = conditions;
        }

        public abstract IList<IEarlyWarningResult> Generate();
    }
}
