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
    }
}
