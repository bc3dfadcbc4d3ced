/*
 * Declares a search that returns wh_kpi_assessment_result rows for the given SearchParameters.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    public interface IWhKPIResultService
    {
        List<wh_kpi_assessment_result> Search(SearchParameters search);
    }
}
