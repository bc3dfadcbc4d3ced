/*
 * Returns one page of KPI assessment results, filtered and paged by the caller's search parameters
 * through the shared repository and materialized into a list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    public class WhKPIResultService : IWhKPIResultService
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        public WhKPIResultService(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        public List<Model.Models.wh_kpi_assessment_result> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return repo.GetByPage<Model.Models.wh_kpi_assessment_result>(search).ToList();
        }
    }
}
