/*
 * Declares the data sources behind the pick-and-sow workbench. IDataSourceFactory has Init
 * overloads that take a type or a type name, and Create returns an IDataSource. GetOrderIds and
 * Search run a QueryModel, and Search can also be paged. SetOrderId picks a current order, which
 * OrderId, GetOrder and GetUdf then refer to. The shipping-order and wave interfaces add typed
 * order lookups.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Dal;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.IDataAccess;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    /// <summary>
    /// 不同的数据
    /// </summary>
    public interface IDataSource
    {
        /// <summary>
        /// Field names are plain strings, so they match the model by name and are not checked at
        /// compile time.
        /// </summary>
        string StatusField { get; }

        string OrderIdField { get; }

        /// <summary>
        /// 单据类型
        /// </summary>
        Type OrderType { get; }

        /// <summary>
        /// 动态字段类型
        /// </summary>
        Type UdfType { get; }

        /// <summary>
        /// 订单Id
        /// </summary>
        string OrderId { get; }

        /// <summary>
        /// 出货单Ids， 对应于工作台查询出来的总数据源，而不是指定订单对应的Ids
        /// </summary>
        List<string> ShippingOrderIds { get;  }

        /// <summary>
        /// 获取订单Ids
        /// </summary>
        /// <returns></returns>
        List<string> GetOrderIds(QueryModel search);

        /// <summary>
        /// 设置订单Id
        /// </summary>
        void SetOrderId(string orderId);

        /// <summary>
        /// 获取当前订单动态字段
        /// </summary>
        /// <returns></returns>
        object GetUdf();

        /// <summary>
        /// 获取当前订单数据
        /// </summary>
        /// <returns></returns>
        object GetOrder();

        /// <summary>
        /// 获取任务完成率
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        decimal GetPickedCompleteRate(string orderId);

        /// <summary>
        /// Maps one task to an order id within this source.
        /// </summary>
        string GetOrderId(IWorkbenchTaskData task);

        /// <summary>
        /// Takes an order id explicitly, so it does not depend on the order chosen with SetOrderId.
        /// </summary>
        List<string> GetSkuIds(string orderId);

        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <param name="pageInfo">分页参数</param>
        List<IWorkbenchTaskData> Search(QueryModel search, PageInfo pageInfo = null);
    }

    public interface IDataSourceFactory
    {
        /// <summary>
        /// Both overloads take the same choice, one as a type name string and one as a Type.
        /// </summary>
        void Init(string typeName);

        void Init(Type type);

        IDataSource Create();
    }

    /// <summary>
    /// Loading has two steps: GetOrders returns v_shipping_list rows for a query, and GetTasks
    /// turns those rows into task data.
    /// </summary>
    public interface IShippingOrderDataSource
    {
        List<v_shipping_list> GetOrders(QueryModel search);

        List<IWorkbenchTaskData> GetTasks(List<v_shipping_list> vorders);
    }

    /// <summary>
    /// Returns wave rows for a query and has no task step.
    /// </summary>
    public interface IWaveDataSource
    {
        List<wave> GetOrders(QueryModel search);
    }
}
