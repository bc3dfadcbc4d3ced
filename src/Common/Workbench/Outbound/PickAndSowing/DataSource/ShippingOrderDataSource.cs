/*
 * Serves shipping orders to the pick-and-sowing workbench. Searches run against the
 * v_shipping_list view, and the matched ids are then reloaded as shipping_order rows, which are
 * the task objects. Per-order data (the order, its udf, detail SKU ids and OrderId) comes from the
 * CacheShippingOrderRelatedData instance, while SetOrderId initialises the order service and
 * checks the order exists. The Type and field-name properties tell callers which entity and udf
 * column hold the order id and status.
 */
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing.DataSource
{
    public class ShippingOrderDataSource : IDataSource, IShippingOrderDataSource
    {
        private IShippingOrderService orderService;
        private CacheShippingOrderRelatedData relatedData;
        protected WMSCrudRepository repo;

        public ShippingOrderDataSource(WMSCrudRepository repo, IShippingOrderService orderService, CacheShippingOrderRelatedData relatedData)
        {
            this.repo = repo;
            this.orderService = orderService;
            this.relatedData = relatedData;
        }

        public string OrderId => relatedData.OrderId;

        public Type OrderType => typeof(shipping_order);

        public Type UdfType => typeof(shipping_udf);

        public string StatusField => nameof(shipping_udf.ORDER_STATUS_SC);

        public string OrderIdField => nameof(shipping_order.SHIPPING_ORDER_ID);

        /// <summary>
        /// Always a one-element list holding the cached OrderId, even when that id is null.
        /// </summary>
        public List<string> ShippingOrderIds => new List<string> { OrderId };

        public List<v_shipping_list> GetOrders(QueryModel search)
        {
            return repo.GetQueryableByQuery<v_shipping_list>().Where(search, "").ToList();
        }

        public List<string> GetOrderIds(QueryModel search)
        {
            return GetOrders(search).Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        public decimal GetPickedCompleteRate(string orderId)
        {
            SetOrderId(orderId);
            var order = relatedData.GetOrder();
            // Null quantities count as 0. Picked plus shipped is divided by allocated plus picked
            // plus shipped; for example allocated 6, picked 3 and shipped 1 give (3+1)/(6+3+1) =
            // 0.4.
            return (order.TOTAL_PICKED_QTY.GetValueOrDefault() + order.TOTAL_SHIPPED_QTY.GetValueOrDefault()) / (order.TOTAL_ALLOCATED_QTY.GetValueOrDefault() + order.TOTAL_PICKED_QTY.GetValueOrDefault() + order.TOTAL_SHIPPED_QTY.GetValueOrDefault());
        }

        public void SetOrderId(string orderId)
        {
            orderService.Init(orderId);
            orderService.CheckExist();
        }

        public object GetOrder()
        {
            return relatedData.GetOrder();
        }

        public object GetUdf()
        {
            return relatedData.GetUdf();
        }

        public string GetOrderId(IWorkbenchTaskData task)
        {
            // A direct cast, so the task must be a shipping_order, which is what GetTasks
            // produces; any other task type throws InvalidCastException.
            return ((shipping_order)task).SHIPPING_ORDER_ID;
        }

        public List<string> GetSkuIds(string orderId)
        {
            // Register comes first so the cache's SKU lookup refers to this order rather than one
            // registered earlier.
            relatedData.Register(orderId);
            return relatedData.GetDetailSkuIdsNew();
        }

        public List<IWorkbenchTaskData> Search(QueryModel search, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo = null)
        {
            List<v_shipping_list> orders = null;
            // Without page info the whole filtered view is loaded; with it, the same query goes
            // through repo.Search with the page applied.
            if (pageInfo == null)
            {
                orders = GetOrders(search);
            }
            else
            {
                orders = repo.Search<v_shipping_list>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters
                {
                    QueryModel = search,
                    PageInfo = pageInfo
                }).ToList();
            }
            return GetTasks(orders);
        }

        public List<IWorkbenchTaskData> GetTasks(List<v_shipping_list> vorders)
        {
            // Returns early on an empty input so no query is built from an empty id list.
            if (vorders.Count == 0)
            {
                return new List<IWorkbenchTaskData>();
            }

            var orderIds = vorders.Select(n => n.SHIPPING_ORDER_ID).ToList();

            // Rows are reloaded from shipping_order by id. The query has no ordering, so the
            // result need not follow the order of vorders.
            return repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList().Cast<IWorkbenchTaskData>().ToList();
        }
    }
}
