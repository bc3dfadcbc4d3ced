/*
 * Decides whether a load order counts as completely loaded by comparing quantities from the cached
 * load order details with shipping order and shipping container records read through the
 * repository. Init registers the order id with the load order cache and fixes the set of shipping
 * order ids that every later query filters on, so it has to run before IsAllOrderLoaded. The
 * property stops at the first failed check. In shipping-container mode it first rejects containers
 * not in Load status and shipping orders whose planned container quantity falls short of the
 * picked quantity. In every mode it then requires each shipping order's summed load quantity to
 * reach its picked quantity.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Infrastructure.Utility;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder
{
    /// <summary>
    /// 整单超载验证，所有装载单明细的发货单号、发货箱号都已经在缓存数据对象，
    /// 接着为每个发货单或发托箱计算装载数，看看是否已经超载
    /// 如果所有发货单或发托箱的已装载数等于总装载数，则可以认定订单已经整单超载了
    /// </summary>
    public class WholeOrderLoadedValidationProcessor : IWholeOrderLoadedValidationProcessor
    {
        private CrudRepositoryBase repo;

        /// <summary>
        /// Distinct shipping order ids from the load order details, set by Init; every repository
        /// query in this class is restricted to them.
        /// </summary>
        private List<string> shippingOrderIds;

        /// <summary>
        /// Distinct non-empty shipping container ids from the load order details, set by Init.
        /// </summary>
        private List<string> shippingContainerIds;

        private CacheLoadOrderRelatedData cacheLoadOrder;

        private CacheShippingOrderRelatedData cacheShippingOrder;

        private CacheShippingContainerRelatedData cacheShippingContainer;

        public WholeOrderLoadedValidationProcessor(CacheLoadOrderRelatedData cacheLoadOrder, CacheShippingOrderRelatedData cacheShippingOrder, CacheShippingContainerRelatedData cacheShippingContainer, CrudRepositoryBase repo)
        {
            this.cacheLoadOrder = cacheLoadOrder;
            this.cacheShippingOrder = cacheShippingOrder;
            this.cacheShippingContainer = cacheShippingContainer;
            this.repo = repo;
        }

        public void Init(string orderId)
        {
            // Registered before GetDetails is read, because the details queried below come from
            // the cache for this order.
            this.cacheLoadOrder.Register(orderId);
            this.shippingOrderIds = this.cacheLoadOrder.GetDetails().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // Details without a container id are skipped, and duplicates collapse through
            // Distinct.
            this.shippingContainerIds = this.cacheLoadOrder.GetDetails().Where(w => !string.IsNullOrEmpty(w.SHIPPING_CONTAINER_ID))
                                                                        .Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
        }

        public bool IsAllOrderLoaded
        {
            get
            {
                var loadOrder = this.cacheLoadOrder.GetOrder();
                // With no load order in the cache nothing can be confirmed as loaded, so the
                // answer is false.
                if(loadOrder == null)
                {
                    return false;
                }

                // Only container-mode orders get the two container checks; other modes go straight
                // to the per shipping order quantity comparison.
                if(loadOrder.LOAD_MODE == LoadOrderMode.ShippingContainer)
                {
                    // Any container referenced by the details whose status is not Load blocks
                    // completion.
                    if (this.GetAllShippingContainerLoaded().Count > 0)
                    {
                        return false;
                    }
                    if (this.GetContainerInCompletedShippingOrderIds().Count > 0)
                    {
                        return false;
                    }
                }
                // True only when no shipping order has a summed load quantity below its picked
                // quantity; e.g. picked 10 with details loading 4 and 6 sums to 10 and passes,
                // while 4 and 5 gives 9 and fails.
                return this.GetShippingOrderIsUnAllLoadedIds().Count == 0;
            }
        }

        /// <summary>
        /// 获取已装载数大于预期装载数的发货单
        /// 如果存在返货发货单，就是存在发货单满载，装载单未结束的情况
        /// 就不应该作为整单满载情况
        /// </summary>
        /// <returns></returns>
        private List<string> GetContainerInCompletedShippingOrderIds()
        {
            // Planned quantity per shipping order, summed over its container detail rows.
            var planLoadQtyMap = this.GetShippingContainerQty();

            var shippingOrders = this.repo.GetQueryableByQuery<shipping_order>(w => this.shippingOrderIds.Contains(w.SHIPPING_ORDER_ID), false);
            // The statement lambda below cannot become an expression tree, so rows are brought
            // into memory with ToList before filtering.
            return shippingOrders.Select(n => new { n.SHIPPING_ORDER_ID, n.TOTAL_PICKED_QTY })
                                    .ToList()
                                    .Where(n =>
                                    {
                                        // A shipping order with no container detail rows has no
                                        // planned quantity and is reported.
                                        if (!planLoadQtyMap.ContainsKey(n.SHIPPING_ORDER_ID))
                                        {
                                            return true;
                                        }

                                        // Planned 8 against picked 10 is reported; a planned
                                        // quantity of 10 or more is not.
                                        if (planLoadQtyMap[n.SHIPPING_ORDER_ID] < n.TOTAL_PICKED_QTY)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                    .Select(n => n.SHIPPING_ORDER_ID)
                                    .ToList();
        }

        /// <summary>
        /// 获取发货单下发货箱装载数
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, decimal> GetShippingContainerQty()
        {
            //预期发货箱各装载数
            var planLoadDetail = this.repo.GetQueryableByQuery<shipping_container_detail>(n => this.shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                                          .Select(n => new { n.SHIPPING_ORDER_ID, n.SCONTAINER_QTY });
            // Grouping by shipping order adds up SCONTAINER_QTY; a null sum is stored as 0, which
            // then counts as short whenever the picked quantity is positive.
            return planLoadDetail.GroupBy(n => n.SHIPPING_ORDER_ID)
                                .Select(n => new { n.Key, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) })
                                .ToDictionary(n => n.Key, n => n.SCONTAINER_QTY.GetValueOrDefault());
        }

        /// <summary>
        /// 获取已经资装货未装货单下的发货单号列表
        /// </summary>
        /// <returns>返回为发货单列表</returns>
        private List<string> GetShippingOrderIsUnAllLoadedIds()
        {
            // Load quantity per shipping order from the cached details, e.g. two rows of 4 and 6
            // give 10; a null sum becomes 0.
            var shippingOrderLoadedQty = cacheLoadOrder.GetDetails()
                                                .Select(n => new { n.SHIPPING_ORDER_ID, n.LOAD_QTY })
                                                .GroupBy(n => n.SHIPPING_ORDER_ID)
                                                .Select(n => new { n.Key, LOAD_QTY = n.Sum(m => m.LOAD_QTY) })
                                                .ToDictionary(n => n.Key, n => n.LOAD_QTY.GetValueOrDefault());

            var shippingOrders = this.repo.GetQueryableByQuery<shipping_order>(w => this.shippingOrderIds.Contains(w.SHIPPING_ORDER_ID), false);
            // Shipping orders not found in the repository are never returned, so they do not block
            // completion.
            return shippingOrders.Select(n => new { n.SHIPPING_ORDER_ID, n.TOTAL_PICKED_QTY })
                                    .ToList()
                                    .Where(n =>
                                    {
                                        // A shipping order with no load detail counts as not fully
                                        // loaded.
                                        if (!shippingOrderLoadedQty.ContainsKey(n.SHIPPING_ORDER_ID))
                                        {
                                            return true;
                                        }

                                        if (shippingOrderLoadedQty[n.SHIPPING_ORDER_ID] < n.TOTAL_PICKED_QTY)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                    .Select(n => n.SHIPPING_ORDER_ID)
                                    .ToList();
        }

        private List<string> GetAllShippingContainerLoaded()
        {
            // Unlike Init, this list keeps empty or null container ids from the details.
            var containerIds = this.cacheLoadOrder.GetDetails().Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Returns ids of the referenced containers whose STATUS is anything other than Load.
            return this.repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID) && n.STATUS != ShippingContainerStatus.Load, false)
                .Select(n => n.SHIPPING_CONTAINER_ID)
                .ToList();
        }
    }
}
