using SCM.WMS7.DTO.Enum.EarlyWarning;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    /// <summary>
    /// 生成预警结果
    /// </summary>
    public interface IGenerateResult
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleDetail">预警规则明细</param>
        void Init(early_warning_rule_detail ruleDetail);

        /// <summary>
        /// 设置条件
        /// </summary>
        /// <param name="conditions"></param>
        void SetConditions(List<ConditionItem> conditions);

        /// <summary>
        /// 生成
        /// </summary>
        IList<IEarlyWarningResult> Generate();
    }
}
