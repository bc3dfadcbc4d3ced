/*
 * Contract whose Init takes one early_warning_rule_detail, with a parameterless Execute that
 * returns nothing.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
    /// <summary>
    /// 预警规则明细处理
    /// </summary>
    public interface IProcess
    {
        void Init(early_warning_rule_detail ruleDetail);

        void Execute();
    }
}
