using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建条件基类
    /// </summary>
    public abstract class BuildConditionBase : IBuildCondition
    {
        IWmsWorkContext unity;
        /// <summary>
        /// Set by Init, which must be called before Build because subclasses read owner and rule
        /// ids from it.
        /// </summary>
        protected early_warning_rule Rule { get; private set; }

        public BuildConditionBase(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(early_warning_rule rule)
        {
            this.Rule = rule;
        }

        public virtual List<ConditionItem> Build(early_warning_rule_detail ruleDetail)
        {
            // The base condition is only the rule line's constraints; subclasses add their own
            // filters on top.
            return BuildConstraintCondition(ruleDetail.CONSTRAINT_ID);
        }

        protected virtual List<ConditionItem> BuildConstraintCondition(List<constraints_detail> constraints)
        {
            return constraints.ToRuleSetValue().ToSearchQuery().Items;
        }
    }
}
