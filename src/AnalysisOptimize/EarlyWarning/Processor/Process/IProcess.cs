/*
 * Init takes one early_warning_rule_detail; the parameterless Execute can only act on what Init
 * kept.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
    /// <summary>
    /// 处理器
    /// 一个预警规则多条执行规则时，每条规则都应该生成一个具体的处理器
    /// </summary>
    public interface IProcess
    {
        void Init(early_warning_rule_detail ruleDetail);
        void Execute();
    }
}
