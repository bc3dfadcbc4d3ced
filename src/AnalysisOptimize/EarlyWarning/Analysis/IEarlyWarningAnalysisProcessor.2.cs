/*
 * Contract for analysis work on one early-warning rule: Init takes the rule ID as a string, and
 * Execute takes nothing and returns nothing.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis
{
    public interface IEarlyWarningAnalysisProcessor
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        /// <param name="ruleId">预警规则ID</param>
        void Init(string ruleId);

        void Execute();
    }
}
