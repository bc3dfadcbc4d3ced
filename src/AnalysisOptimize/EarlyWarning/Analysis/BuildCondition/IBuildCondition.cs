using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构造预警规则分析时使用的条件
    /// </summary>
    public interface IBuildCondition
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="rule"></param>
        void Init(early_warning_rule rule);

        /// <summary>
        /// 构造条件
        /// </summary>
        /// <param name="ruleDetail">预警规则明细</param>
        /// <returns></returns>
        List<ConditionItem> Build(early_warning_rule_detail ruleDetail);
    }
}
