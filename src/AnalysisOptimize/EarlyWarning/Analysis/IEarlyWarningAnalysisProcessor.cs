namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis
{
    /// <summary>
    /// 预警分析处理器
    /// </summary>
    public interface IEarlyWarningAnalysisProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleId">预警规则id</param>
        void Init(string ruleId);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute();
    }
}
