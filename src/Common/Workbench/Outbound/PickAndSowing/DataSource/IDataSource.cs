/*
 * Describes one pick and sowing data source by the field names for status and order id, and by the
 * Type of its order and Udf records. OrderId and SetOrderId hold the current order. GetOrder and
 * GetUdf return plain object, so OrderType and UdfType tell what they hold. ShippingOrderIds lists
 * outbound orders. Search finds tasks to add to the workbench, with an optional page.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.WorkbenchTaskData;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    /// <summary>
    /// 拣和播工作台数据源
    /// </summary>
    public interface IDataSource
    {
        string StatusField { get; }
        string OrderIdField { get; }

        Type OrderType { get; }
        Type UdfType { get; }
        /// <summary>
        /// 数据订单
        /// </summary>
        string OrderId { get; }
        /// <summary>
        /// 出库订单
        /// </summary>
        List<string> ShippingOrderIds { get; }

        List<string> GetOrderIds(QueryModel search);
        void SetOrderId(string orderId);

        object GetUdf();

        object GetOrder();

        /// <summary>
        /// Takes an explicit order id, unlike GetOrder, which uses none.
        /// </summary>
        decimal GetPickedCompleteRate(string orderId);

        string GetOrderId(IWorkbenchTaskData task);

        List<string> GetSkuIds(string orderId);

        /// <summary>
        /// 查询需添加入工作台任务。
        /// </summary>
        /// <param name="search"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        List<IWorkbenchTaskData> Search(QueryModel search, PageInfo pageInfo = null);
    }
}
