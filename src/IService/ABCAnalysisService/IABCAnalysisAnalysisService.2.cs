using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    /// <summary>
    /// Analysis takes only the detail rows. The order and rule configuration reach it only through
    /// SetParam.
    /// </summary>
    internal interface IABCAnalysisAnalysisService
    {
        /// <summary>
        /// 执行分析
        /// </summary>
        void Analysis(List<abc_analysis_detail> details);
        /// <summary>
        /// 传入分析记录和分析规则
        /// </summary>
        /// <param name="order">分析记录</param>
        /// <param name="rule">分析头规则配置</param>
        /// <param name="ruleDetails">分析明细规则配置</param>
        void SetParam(abc_analysis order, abc_rule rule, abc_rule_detail[] ruleDetails);
    }
}
