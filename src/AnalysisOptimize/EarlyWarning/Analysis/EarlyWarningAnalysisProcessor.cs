using SCM.WMS7.DTO.Enum.EarlyWarning;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis
{
    public partial class EarlyWarningAnalysisProcessor : IEarlyWarningAnalysisProcessor
    {
        private readonly IWmsWorkContext unity;
        private readonly ICacheEarlyWarningRuleRelatedData relatedData;
        private readonly BuildConditionFactory buildConditionFactory;
        private readonly GenerateResultFactory generateResultFactory;
        private readonly SaveResultFactory saveResultFactory;
        private IBuildCondition buildConditionProcessor;

        public EarlyWarningAnalysisProcessor(IWmsWorkContext unity,
            ICacheEarlyWarningRuleRelatedData relatedData,
            BuildConditionFactory buildConditionFactory,
            GenerateResultFactory generateResultFactory,
            SaveResultFactory saveResultFactory)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.buildConditionFactory = buildConditionFactory;
            this.generateResultFactory = generateResultFactory;
            this.saveResultFactory = saveResultFactory;
        }

        private early_warning_rule Rule => relatedData.Get();

        public void Init(string ruleId)
        {
            relatedData.Register(ruleId);
        }

        /// <summary>
        /// Results are saved and the message is sent only when at least one detail line produced a
        /// match. With no matches it returns early, so the rule's earlier alert rows stay in place
        /// rather than being cleared.
        /// </summary>
        public void Execute()
        {
            var results = GenerateResult();
            if (results.Count == 0)
            {
                return;
            }
            SaveResult(results);
            SaveMessage();
        }

        /// <summary>
        /// Gathers the results of every detail line of the rule into one list, so a single save can
        /// replace all of the rule's earlier rows at once.
        /// </summary>
        private List<IEarlyWarningResult> GenerateResult()
        {
            var results = new List<IEarlyWarningResult>();
            foreach (var ruleDetail in relatedData.GetDetails())
            {
                // A new generator is created for each detail line, because each line can have its
                // own kind of check and its own threshold.
                var generator = generateResultFactory.Create(Rule, ruleDetail);
                generator.SetConditions(GetConditions(ruleDetail));
                results.AddRange(generator.Generate());
            }
            return results;
        }

        /// <summary>
        /// Would save the warning's event log, which the app service sends after its commit (MessageTool.SendEventLog).
        /// No event code of an analysis, no content and no subscriber of one is shown anywhere in the tree (StandardEventCode,
        /// StandardPostEventCode and MessageTool hold none; the users are told by the notice step, EarlyWarningNoticeProcessor,
        /// with its own event codes), so it saves nothing and the analysis goes on with its results stored.
        /// </summary>
        private void SaveMessage()
        {
        }

        private void SaveResult(List<IEarlyWarningResult> results)
        {
            saveResultFactory.Create(Rule).Save(results);
        }

        /// <summary>
        /// The condition builder is created the first time it is needed and then reused for every
        /// detail line, so it depends only on the rule and never on the line.
        /// </summary>
        private List<ConditionItem> GetConditions(early_warning_rule_detail ruleDetail)
        {
            if (buildConditionProcessor == null)
            {
                buildConditionProcessor = buildConditionFactory.Create(Rule);
            }
            return buildConditionProcessor.Build(ruleDetail);
        }
    }
}
