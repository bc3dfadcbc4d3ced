/*
 * Search returns wh_kpi_assessment_result rows for dynamic SearchParameters; the interface
 * declares no write members.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    /// <summary>
    /// 指标计算结果查询
    /// </summary>
    public interface IWhKPIResultService
    {
        List<wh_kpi_assessment_result> Search(SearchParameters search);
    }
}
