/*
 * Decides whether a load order is fully loaded. Init registers the order in the shared load order
 * cache and collects the distinct shipping order ids and non-empty container ids from its details.
 * IsAllOrderLoaded reads that cache, so Init must run first. For orders loaded by shipping
 * container, every container must also be in Load status before the per-shipping-order check runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder
{
    public partial class WholeOrderLoadedValidationProcessor : IWholeOrderLoadedValidationProcessor
    {
        private CrudRepositoryBase repo;
        List<string> shippingOrderIds;
        List<string> shippingContainerIds;
        private CacheLoadOrderRelatedData cacheLoadOrder;
        CacheShippingOrderRelatedData cacheShippingOrder;
        CacheShippingContainerRelatedData cacheShippingContainer;
        public WholeOrderLoadedValidationProcessor(
            CacheLoadOrderRelatedData cacheLoadOrder,
            CacheShippingOrderRelatedData cacheShippingOrder,
            CacheShippingContainerRelatedData cacheShippingContainer,
            CrudRepositoryBase repo

            )
        {
            this.cacheLoadOrder = cacheLoadOrder;
            this.cacheShippingOrder = cacheShippingOrder;
            this.cacheShippingContainer = cacheShippingContainer;
            this.repo = repo;
        }

        public void Init( string orderId)
        {
            cacheLoadOrder.Register(orderId);
            shippingOrderIds = cacheLoadOrder.GetDetails().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            shippingContainerIds = cacheLoadOrder.GetDetails()
                .Where(w=>!string.IsNullOrEmpty(w.SHIPPING_CONTAINER_ID))
                .Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
        }

        /// <summary>
        /// A missing order counts as not loaded. In container mode, a failure of either container
        /// check returns false before the shipping order check runs.
        /// </summary>
        public bool IsAllOrderLoaded
        {
            get {
                var order = cacheLoadOrder.GetOrder();

                if (order == null) { return false; }

                if (order.LOAD_MODE == LoadOrderMode.ShippingContainer)
                {
                    if (GetAllShippingContainerLoaded().Count > 0) { return false; }
                    if (GetContainerInCompletedShippingOrderIds().Count > 0) { return false; }
                }

                return GetShippingOrderIsUnAllLoadedIds().Count() == 0;
            }
        }

        /// <summary>
        /// Returns the ids of this order's containers whose status is not Load, so an empty result
        /// means all of them are loaded. Its id list comes straight from the details and, unlike
        /// Init, includes empty container ids.
        /// </summary>
        List<string> GetAllShippingContainerLoaded()
        {
            var containerIds = cacheLoadOrder.GetDetails().Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();

            return repo.GetQueryableByQuery<shipping_container>(
                 n => containerIds.Contains(n.SHIPPING_CONTAINER_ID)
                 && n.STATUS!= ShippingContainerStatus.Load)
               .Select(n => n.SHIPPING_CONTAINER_ID).ToList();
        }
    }
}
