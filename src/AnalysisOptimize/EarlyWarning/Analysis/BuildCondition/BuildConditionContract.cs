/*
 * Builds contract warning conditions only from the rule line's constraint, adding nothing to the
 * base behaviour.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建合同数据预警条件
    /// </summary>
    public class BuildConditionContract : BuildConditionBase
    {
        public BuildConditionContract(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
