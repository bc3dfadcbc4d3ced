/*
 * Match picks one wh_kpi_rule_time_effectiveness entry for the given IWhKPIData order data.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.MatchTimelinessDetail
{
    /// <summary>
    /// 匹配时效
    /// </summary>
    public interface IMatchTimelinessDetailProcessor
    {
        wh_kpi_rule_time_effectiveness Match(IWhKPIData orders);
    }
}
