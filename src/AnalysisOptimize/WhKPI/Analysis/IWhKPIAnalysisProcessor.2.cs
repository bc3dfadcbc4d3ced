/*
 * Declares a KPI analysis: Init takes a rule id, and Execute takes no argument.
 */
namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis
{
    public interface IWhKPIAnalysisProcessor
    {
        void Init(string ruleId);

        void Execute();
    }
}
