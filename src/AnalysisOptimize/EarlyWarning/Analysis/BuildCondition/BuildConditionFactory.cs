using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建条件生成器
    /// </summary>
    public class BuildConditionFactory
    {
        IWmsWorkContext context;

        /// <summary>
        /// Holds the work context for creating condition builders.
        /// </summary>
        public BuildConditionFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Which condition builder (inventory or contract) a rule takes is chosen by a code the tree shows nowhere (the rule/line holds no
        /// column naming it), so it is not written.
        /// </summary>
        public IBuildCondition Create(SCM.WMS7.Model.Models.early_warning_rule rule)
        {
            throw new System.NotSupportedException("BuildConditionFactory.Create is not in this tree.");
        }
    }
}
