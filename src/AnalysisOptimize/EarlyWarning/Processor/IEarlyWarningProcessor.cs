/*
 * Init receives a rule id; Execute takes nothing, so it must rely on it.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor
{
    /// <summary>
    /// 预警处理器
    /// </summary>
    public interface IEarlyWarningProcessor
    {
        void Init(string ruleId);
        void Execute();
    }
}
