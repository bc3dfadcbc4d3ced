/*
 * Contract with three steps: Init takes a rule detail, SetConditions takes a ConditionItem list,
 * and a parameterless Generate returns IEarlyWarningResult items.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    public interface IGenerateResult
    {
        void Init(early_warning_rule_detail ruleDetail);

        void SetConditions(List<ConditionItem> conditions);

        IList<IEarlyWarningResult> Generate();
    }
}
