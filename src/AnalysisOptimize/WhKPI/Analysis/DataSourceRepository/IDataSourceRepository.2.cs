/*
 * Declares a KPI data source that is queried in two steps. GetOrderIds narrows the orders to
 * matching ids using a QueryModel, and GetOrders then loads those ids as IWhKPIData. A factory
 * chooses the source by AssessmentBusinessType.
 */
using System.Collections;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.WhKPIData;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    /// <summary>
    /// 数据源
    /// </summary>
    public interface IDataSourceRepository
    {
        /// <summary>
        /// 获取符合数据计算KPI的订单Id
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<string> GetOrderIds(QueryModel filter);

        /// <summary>
        /// 获取符合计算KPI的订单数据
        /// </summary>
        /// <param name="orderIds"></param>
        IList<IWhKPIData> GetOrders(List<string> orderIds);
    }
    
    public interface IDataSourceRepositoryFactory
    {
        IDataSourceRepository Create(SCM.WMS7.DTO.Enum.AssessmentBusinessType module);
    }
}
