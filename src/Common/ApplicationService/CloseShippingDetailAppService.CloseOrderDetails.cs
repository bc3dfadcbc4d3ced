/*
 * Closes shipping-order detail lines that the caller names by order id or external order id and by
 * line id or external line id. GetOrders first resolves the orders in one query and fills in the
 * missing order ids on the request items. CloseOrderDetails then handles one item at a time under
 * a per-order lock: it loads that order's related data, picks the lines, tracks them, runs the
 * shared close processor and commits. A failure in one item becomes an "N" result, and the loop
 * goes on to the next item. The wave ids gathered along the way are passed to UpdateWave once at
 * the end.
 */
using Autofac;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WebApi;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DataAccess;
using SCM.WMS7.Service.CrossCutting;
using SCM.WMS7.Service.Inventory.ApplicationService;
using SCM.WMS7.Service.Parameter.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Front;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Readonly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 订单明细完结应用
    /// </summary>
    public class CloseShippingDetailAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Resolved once in the constructor; GetOrders uses it for its order lookup.
        /// </summary>
        private CrudRepositoryBase _repo;
        public CloseShippingDetailAppService(IWmsWorkContext Unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(Unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Returns the SHIPPING_ORDER_ID of every order found. As a side effect, it sets OrderId on
        /// each item that only carried an ExternalOrderId, and the lock key and cache lookup later
        /// depend on that.
        /// </summary>
        private List<string> GetOrders(List<OrderDetails> queryDtos)
        {
            var shippingOrderIds = queryDtos.Where(n => !string.IsNullOrEmpty(n.OrderId)).Select(n => n.OrderId).Distinct().ToArray();
            var externalOrderIds = queryDtos.Where(n => !string.IsNullOrEmpty(n.ExternalOrderId)).Select(n => n.ExternalOrderId).Distinct().ToArray();

            var parameters = new SearchParameters();
            // The page is sized to the number of request items, so the query is meant to fetch
            // every order in one page.
            parameters.PageInfo.PageSize = queryDtos.Count;
            if (shippingOrderIds.Length > 0)
            {
                // Both conditions share the OrGroup "ShippingOrder", so an order can be matched by
                // either its own id or its external id.
                var condition = new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.StdIn, Value = shippingOrderIds, OrGroup = "ShippingOrder" };
                parameters.QueryModel.Items.Add(condition);
            }

            if (externalOrderIds.Length > 0)
            {
                var condition = new ConditionItem() { Field = "EXTERNAL_ORDER_ID", Method = QueryMethod.StdIn, Value = externalOrderIds, OrGroup = "ShippingOrder" };
                parameters.QueryModel.Items.Add(condition);
            }

            var data = _repo.GetByPage<shipping_order>(parameters).ToList();

            // An item whose external id matches no returned order keeps a null OrderId and later
            // fails with "未找到订单数据".
            foreach (var item in queryDtos.Where(n => string.IsNullOrEmpty(n.OrderId)))
            {
                item.OrderId = data.FirstOrDefault(n => n.EXTERNAL_ORDER_ID == item.ExternalOrderId)?.SHIPPING_ORDER_ID;
            }

            return data.Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 按订单明细不可分配数量完结
        /// </summary>
        public List<SyncResult> CloseOrderDetails(List<OrderDetails> queryDtos)
        {
            // Null or empty input raises an error instead of returning an empty result list.
            if (queryDtos == null || !queryDtos.Any())
            {
                throw new BusinessException("没有需要处理的数据");
            }

            // Must run before the loop, because it fills in the OrderId that each lock and cache
            // lookup is keyed on.
            var orderIds = GetOrders(queryDtos);

            UnitOfWorkWrap.UsingNewTracking();
            List<SyncResult> results = new List<SyncResult>();
            var _crud = this.Unity.Resolve<CrudRepositoryBase>();

            // A single processor and a single cache instance are reused for every item; each item
            // re-registers its own order before use.
            var closeShippingOrderDetail = Unity.Resolve<CloseShippingOrderDetail>();

            var cacheShippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            cacheShippingOrderRelatedData.IsNoTracking = true;

            int[] invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };

            // Detached commits are switched on only for batches with more than 50 orders; for
            // example, 51 orders gives true and 50 gives false.
            bool isMoreZero = orderIds.Count > 50;
            UnitOfWorkWrap.SetDetachedCommitted(isMoreZero);

            List<string> waveIds = new List<string>();

            string currentShippingOrderId = string.Empty;

            foreach (var queryDto in queryDtos)
            {
                // NoWait locking on the order id keeps two callers from processing the same order
                // at the same time. Lock() is called outside the try, so an exception it raises
                // leaves the method rather than becoming an item result.
                using var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                    "ShippingOrderProcessing", queryDto.OrderId ?? string.Empty, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    );
                locker.SetWhId(CommonMethod.GetWhGid(this.Unity));

                locker.Lock();
                try
                {
                    // Set before the empty check, so the failure result for this item still
                    // carries whatever id it had.
                    currentShippingOrderId = queryDto.OrderId;
                    if (string.IsNullOrEmpty(currentShippingOrderId))
                    {
                        throw new BusinessException("未找到订单数据");
                    }

                    var cachedData = cacheShippingOrderRelatedData;
                    var shippingOrders = new List<shipping_order>();
                    var shippingTradePartners = new List<shipping_trade_partner>();
                    var shippingTransports = new List<shipping_transport>();
                    // The filter leaves out cancelled and closed orders, so GetDetails can come
                    // back empty for them and the item fails.
                    cachedData.Fill(new List<string> { currentShippingOrderId }, shippingOrders, new List<shipping_process>(), new List<shipping_process_list>(),
                        new List<shipping_order_detail>(), shippingTradePartners, shippingTransports, null, null, null,
                        null, null,
                        n => !invalidStatus.Contains(n.ORDER_STATUS_SC));
                    UnitOfWorkWrap.ProhibitCommit();

                    cacheShippingOrderRelatedData.Register(currentShippingOrderId);
                    var details = cacheShippingOrderRelatedData.GetDetails();
                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单数据");
                    }

                    //订单明细ID
                    List<decimal> processLineIds = new List<decimal>();
                    if (queryDto.LineIds != null && queryDto.LineIds.Any())
                    {
                        // Explicit LineIds take priority. A null entry becomes 0.
                        processLineIds = queryDto.LineIds.Select(n => n.GetValueOrDefault()).ToList();
                    }
                    else
                    {
                        // Each external line id is parsed as a decimal and matched against
                        // EXTERNAL_LINE_ID. For example, ["10","x"] skips "x" and selects the
                        // LINE_ID of the detail whose external line is 10.
                        processLineIds = details.Where(n => queryDto.ExternalLineIds.Any(x => decimal.TryParse(x, out var externalLineId) && externalLineId == n.EXTERNAL_LINE_ID))
                        .Select(n => n.LINE_ID).Distinct().ToList();
                    }
                    if (!processLineIds.Any())
                    {
                        throw new BusinessException("没有需要处理的订单数据");
                    }

                    if (cacheShippingOrderRelatedData.GetOrder() != null)
                    {
                        // Only the chosen lines that are still New are tracked, along with the
                        // order itself.
                        UnitOfWorkWrap.Trackings(details.Where(n => processLineIds.Contains(n.LINE_ID) && n.ORDER_STATUS_SC == OrderStatus.New).ToList());

                        TrackingOrder(cacheShippingOrderRelatedData);
                    }

                    // Auto-commit is turned off so that the processor's changes are saved by the
                    // Commit call that follows, once per order.
                    closeShippingOrderDetail.DisabledAutoCommit();
                    closeShippingOrderDetail.SetReletedData(cacheShippingOrderRelatedData);
                    closeShippingOrderDetail.SetProcessData(processLineIds);
                    var _results = closeShippingOrderDetail.Exceute();

                    AppServiceCommon.Commit(this);

                    results.AddRange(_results);

                    // Each wave id is recorded only once, however many of its orders are
                    // processed.
                    if (!string.IsNullOrEmpty(closeShippingOrderDetail.Order.WAVE_ID) && !waveIds.Contains(closeShippingOrderDetail.Order.WAVE_ID))
                    {
                        waveIds.Add(closeShippingOrderDetail.Order.WAVE_ID);
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult { IS_OK = "N", ShippingOrderId = currentShippingOrderId, ERROR_MSG = ex.Message });
                    LogEx.LogError(ex);
                }
            }

            UpdateWave(waveIds);

            return results;
        }
    }
}
