/*
 * Builds a per-order view of one shipping container, updates a container's dimensions, and sums
 * review quantities for a customer. Each container method first calls SetData on a new
 * ShippingContainerService, then reads Order, calls GetDetails or calls UpdateDimension.
 * GetShippingContainerAllGroupByOrder loads orders, order udf rows, order details and pack rows in
 * bulk, one query per table. It then rewrites container detail quantities from base units into
 * pack counts. SearchShippingContainerReviewSummarySku filters the customer's review rows in
 * memory by container and by SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.EqualityComparer;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns null when SetData finds no container. Otherwise it holds the mapped container
        /// plus one entry for each shipping order that has at least one detail in this container.
        /// </summary>
        public ShippingContainerAllGroupByOrderQueryDTO GetShippingContainerAllGroupByOrder(string shippingContainerId)
        {
            var service = new ShippingContainerService(this.unity);
            service.SetData(shippingContainerId);
            if (service.Order != null)
            {
                var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

                var ret = new ShippingContainerAllGroupByOrderQueryDTO
                {
                    Container = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.shipping_container, SCM.WMS7.DTO.Query.ShippingContainerQueryDTO>(service.Order),
                    Orders = new List<ShippingContainerOrderDTO>(),
                };

                // The container details, keyed by shipping order id. The keys drive the three bulk
                // queries below, and the lists are changed in place further down.
                var groupByShippingOrderId = service.GetDetails(service.Order.SHIPPING_CONTAINER_ID).GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
                var shippingOrderIds = groupByShippingOrderId.Keys.ToArray();

                var shippingOrders = repo.GetByQuery<SCM.WMS7.Model.Models.shipping_order>(
                                  n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID),
                                  true,
                                  false);

                var shippingOrderUdfs = repo.GetByQuery<SCM.WMS7.Model.Models.shipping_udf>(
                                  n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID),
                                  true,
                                  false);

                var shippingOrderDetails = repo.GetByQuery<SCM.WMS7.Model.Models.shipping_order_detail>(
                                  n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID),
                                  true,
                                  false);

                var packIds = shippingOrderDetails.Select(n => n.PACK_ID).Distinct().ToList();
                // Only pack levels "1" and "3" are fetched. Level 3 with a positive PACK_QTY is
                // preferred for each pack, and level 1 is the fallback.
                var pageLevels = new[] { "1", "3" };
                // The projection yields an anonymous type, which is why the chosen rows are later
                // stored as object and read back through dynamic.
                var packs = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.pack_detail>(
                                    n => packIds.Contains(n.PACK_ID) && pageLevels.Contains(n.PACK_LEVEL),
                                    false)
                                      .Select(n => new { PACK_ID = n.PACK_ID, PACK_LEVEL = n.PACK_LEVEL, PACK_QTY = n.PACK_QTY, UOM_ID = n.UOM_ID })
                                      .ToList();

                var sbcdComparer = new ShippingContainerDetailQuerySKUEquality();

                foreach (var shippingOrder in shippingOrders)
                {
                    // Orders returned by the query without matching container details are skipped,
                    // so they add nothing to Orders or to the container total.
                    if (groupByShippingOrderId.ContainsKey(shippingOrder.SHIPPING_ORDER_ID))
                    {
                        var shippingContainerDetails = groupByShippingOrderId[shippingOrder.SHIPPING_ORDER_ID];

                        // When an order has no udf row, SO_UDF3 is left null.
                        var udf = shippingOrderUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        var details = shippingOrderDetails.Where(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);

                        var obj = new ShippingContainerOrderDTO
                        {
                            SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID,
                            EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
                            ORDER_DATE = shippingOrder.ORDER_DATE.Value,
                            REQUEST_ARRIVAL_DATE = shippingOrder.REQUEST_ARRIVAL_DATE,
                            SO_UDF3 = udf?.SO_UDF3,
                        };

                        var groupByPackIds = details.GroupBy(n => n.PACK_ID);
                        decimal totalOrderQty = 0;
                        decimal totalSContainerQty = 0;
                        var packDetails = new Dictionary<string, object>();

                        foreach (var group in groupByPackIds)
                        {
                            var packs2 = packs.Where(n => n.PACK_ID == group.Key);
                            // With order quantity 48 and a level-3 PACK_QTY of 12, the order adds
                            // 48 / 12 = 4 packs. First throws when a pack has neither a usable
                            // level-3 row nor a level-1 row.
                            var packDetail = packs2.FirstOrDefault(n => n.PACK_LEVEL == "3" && n.PACK_QTY > 0);
                            if (packDetail == null)
                            {
                                packDetail = packs2.First(n => n.PACK_LEVEL == "1");
                            }

                            // A null or zero PACK_QTY is treated as 1, so the division below never
                            // divides by zero and the quantity stays in base units.
                            var packQty = packDetail.PACK_QTY ?? 0;
                            if (packQty == 0)
                            {
                                packQty = 1;
                            }
                            totalOrderQty += (group.Sum(n => n.ORDER_QTY) ?? 0) / packQty;
                            // Group keys are distinct PACK_IDs, so Add never meets a duplicate
                            // key. The stored row is reused for every container detail of that
                            // pack.
                            packDetails.Add(group.Key, packDetail);
                        }

                        foreach (var detail in shippingContainerDetails)
                        {
                            // The indexer throws KeyNotFoundException if a container detail's
                            // PACK_ID does not appear among this order's detail packs.
                            dynamic packDetail = packDetails[detail.PACK_ID];

                            dynamic packQty = packDetail.PACK_QTY ?? 0;
                            // The stored pack row keeps its original PACK_QTY, so a missing or
                            // zero value is mapped to 1 here as well.
                            if (packQty == 0)
                            {
                                packQty = 1;
                            }

                            // Container and review quantities are overwritten as pack counts. For
                            // example, SCONTAINER_QTY 36 with PACK_QTY 12 becomes 3, and
                            // REVIEW_QTY is divided the same way.
                            detail.PACK_QTY = packQty;
                            detail.UOM_ID = packDetail.UOM_ID;
                            detail.SCONTAINER_QTY = (detail.SCONTAINER_QTY ?? 0) / detail.PACK_QTY;
                            detail.REVIEW_QTY = (detail.REVIEW_QTY ?? 0) / detail.PACK_QTY;

                            // Value cannot be null here, because SCONTAINER_QTY was just assigned
                            // a non-null quotient.
                            totalSContainerQty += detail.SCONTAINER_QTY.Value;
                        }

                        obj.TOTAL_ORDER_QTY = totalOrderQty;
                        obj.TOTAL_SCONTAINER_QTY = totalSContainerQty;

                        // One DTO per SKU. The packed counts are multiplied back by the first
                        // row's PACK_QTY to give base units, so 3 packs of 12 reports 36 again.
                        obj.Details = shippingContainerDetails.GroupBy(n => n.SKU_ID).Select(n =>
                        {
                            var item = n.First();
                            var qty = n.Sum(m => m.SCONTAINER_QTY ?? 0) * (item.PACK_QTY ?? 0);

                            return new ShippingContainerDetailQuerySKUDTO
                            {
                                OWNER_ID = item.OWNER_ID,
                                SKU_ID = item.SKU_ID,
                                SKU_NAME = item.SKU_NAME,
                                UOM_ID = item.UOM_ID,
                                PACK_QTY = item.PACK_QTY ?? 0,
                                SCONTAINER_QTY = qty,
                            };
                        }).ToList();

                        ret.Orders.Add(obj);
                    }
                }

                // The container total is the sum of per-order pack counts, not of base units.
                ret.Container.TOTAL_QTY = ret.Orders.Sum(n => n.TOTAL_SCONTAINER_QTY);
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Loads the container by id and then delegates the dimension update to the service.
        /// </summary>
        public void UpdateSearchShippingContainerDimension(ShippingContainerDimensionDTO dimension)
        {
            var service = new ShippingContainerService(this.unity);
            service.SetData(dimension.ShippingContainerId);
            service.UpdateDimension(dimension);
        }

        public ShippingContainerReviewSummarySkuDTO SearchShippingContainerReviewSummarySku(string customerId, string shippingContainerId, string skuId)
        {
            // Only the customer is passed to the search. The container and SKU filters are applied
            // in memory to the returned rows.
            var details = this.SearchShippingContainerReview(customerId, null, true, true, null, null, null);
            // First throws when the customer has no review rows. The customer comes from the
            // first row, and the container and SKU are the requested ones.
            var first = details.First();

            // parentSCId limits rows to the requested container. parentSku matches the SKU across
            // every container for the customer. Fields named TOTAL_ sum over all of the customer's
            // rows.
            var parentSCId = details.Where(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);
            var parentSku = details.Where(n => n.SKU_ID == skuId);

            return new ShippingContainerReviewSummarySkuDTO
            {
                CUSTOMER_ID = first.CUSTOMER_ID,
                SHIPPING_CONTAINER_ID = shippingContainerId,
                SKU_ID = skuId,
                REVIEWED_QTY = parentSCId.Sum(n => n.REVIEWED_QTY),
                UNREVIEWED_QTY = parentSCId.Sum(n => n.UNREVIEW_QTY),
                TOTAL_REVIEWED_QTY = details.Sum(n => n.REVIEWED_QTY),
                TOTAL_UNREVIEW_QTY = details.Sum(n => n.UNREVIEW_QTY),
                TOTAL_SKU_PICKED_QTY = parentSku.Sum(n => n.PICKED_QTY),
                TOTAL_SKU_REVIEWED_QTY = parentSku.Sum(n => n.REVIEWED_QTY),
                TOTAL_PICKED_QTY = details.Sum(n => n.PICKED_QTY),
                TOTAL_WHOLE_CASE_QTY = details.Sum(n => n.WHOLE_CASE_QTY),
                TOTAL_MIXED_CASE_QTY = details.Sum(n => n.MIXED_CASE_QTY),
            };
        }
    }
}
