/*
 * Init takes a KPI rule id; the parameterless Execute runs against it.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis
{
    /// <summary>
    /// 仓库KPI指标分析处理器
    /// </summary>
    public interface IWhKPIAnalysisProcessor
    {
        void Init(string ruleId);
        void Execute();
    }
}
