/*
 * Loads KPI source data in two steps: GetOrderIds filters with a QueryModel to get ids, then
 * GetOrders fetches IWhKPIData for those ids. The factory picks a repository per
 * AssessmentBusinessType.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.WhKPIData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    /// <summary>
    /// 指标数据仓库
    /// </summary>
    public interface IDataSourceRepository
    {
        List<string> GetOrderIds(QueryModel filter);
        IList<IWhKPIData> GetOrders(List<string> orderIds);
    }

    public interface IDataSourceRepositoryFactory
    {
        IDataSourceRepository Create(AssessmentBusinessType module);
    }
}
