/*
 * Declares a match that picks the wh_kpi_rule_time_effectiveness row for a single IWhKPIData.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.MatchTimelinessDetail
{
    public interface IMatchTimelinessDetailProcessor
    {
        wh_kpi_rule_time_effectiveness Match(IWhKPIData orders);
    }
}
