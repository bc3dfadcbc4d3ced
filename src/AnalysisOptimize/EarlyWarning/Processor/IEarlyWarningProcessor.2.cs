namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor
{
    /// <summary>
    /// Entry point for one rule: call Init with the rule id, then Execute.
    /// </summary>
    public interface IEarlyWarningProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleId">预警规则ID</param>
        void Init(string ruleId);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute();
    }
}
