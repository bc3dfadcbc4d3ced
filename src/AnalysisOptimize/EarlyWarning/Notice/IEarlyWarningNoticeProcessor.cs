namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice
{
    /// <summary>
    /// 预警消息处理器
    /// </summary>
    public interface IEarlyWarningNoticeProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleId">预警规则Id</param>
        void Init(string ruleId);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute();
    }
}
