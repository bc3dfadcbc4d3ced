/*
 * Turns an early warning rule line into a list of search conditions. Init stores the rule, then
 * Build loads the lines of the rule line's constraint in LINE_ID order and converts them through
 * ToRuleSetValue and ToSearchQuery. Subclasses add their own conditions in Build or replace how
 * the loaded lines are converted.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建条件基类
    /// </summary>
    public abstract class BuildConditionBase : IBuildCondition
    {
        IWmsWorkContext unity;
        /// <summary>
        /// Null until Init runs, so a subclass that reads it needs Init called before Build.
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
            return BuildConstraintCondition(ruleDetail.CONSTRAINT_ID);
        }

        /// <summary>
        /// The conditions of the constraint's lines (none when the rule line has no constraint).
        /// </summary>
        protected List<ConditionItem> BuildConstraintCondition(string constraintId)
        {
            if (string.IsNullOrEmpty(constraintId))
            {
                return new List<ConditionItem>();
            }
            // Ordered by LINE_ID so the conversion sees the lines in sequence.
            var constraints = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == constraintId, isNoTracking: true)
                .OrderBy(x => x.LINE_ID).ToList();
            return BuildConstraintCondition(constraints);
        }

        /// <summary>
        /// Overridable so a subclass can split off some lines before converting the rest.
        /// </summary>
        protected virtual List<ConditionItem> BuildConstraintCondition(List<constraints_detail> constraints)
        {
            return constraints.ToRuleSetValue().ToSearchQuery().Items;
        }
    }
}
