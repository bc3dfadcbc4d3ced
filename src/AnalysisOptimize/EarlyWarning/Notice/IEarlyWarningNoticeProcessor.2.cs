namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice
{
    /// <summary>
    /// Init with a rule id, then Execute, the same shape as the analysis processor.
    /// </summary>
    public interface IEarlyWarningNoticeProcessor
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
