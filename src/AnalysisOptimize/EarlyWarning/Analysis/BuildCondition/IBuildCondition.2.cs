/*
 * Contract that turns an early_warning_rule_detail into a list of ConditionItem search conditions,
 * with Init taking the parent early_warning_rule separately.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    public interface IBuildCondition
    {
        void Init(early_warning_rule rule);

        List<ConditionItem> Build(early_warning_rule_detail ruleDetail);
    }
}
