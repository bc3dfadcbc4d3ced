/*
 * Reads the state of the event's shipping orders (shippingOrderIds) without tracking. It finds
 * whether each order is Picked, and which containers that are neither shipped nor closed hold the
 * order's details. Both results are built in memory after narrow projections.
 */
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public partial class OutBoundStockUpCompletedEvent
    {
        /// <summary>
        /// One entry per shipping order of the task: ShippingOrderId and Picked (the order is in status Picked).
        /// </summary>
        private List<dynamic> GetShippingOrderPickInfos()
        {
            // The status test and the dynamic cast run in memory after ToList; ids that have no
            // order row are simply absent from the result.
            return dbContext.shipping_order.AsNoTracking()
                .Where(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID))
                .Select(x => new { ShippingOrderId = x.SHIPPING_ORDER_ID, x.ORDER_STATUS_SC })
                .ToList()
                .Select(x => (dynamic)new { x.ShippingOrderId, Picked = x.ORDER_STATUS_SC == OrderStatus.Picked })
                .ToList();
        }

        /// <summary>
        /// The shipping containers (not shipped or closed) that hold details of each shipping order of the task.
        /// </summary>
        private List<ShippingContainerInfo> GetShippingContainerInfos()
        {
            // Distinct keeps one row for each order and container pair, however many details they
            // share.
            var details = dbContext.shipping_container_detail.AsNoTracking()
                .Where(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID))
                .Select(x => new { x.SHIPPING_ORDER_ID, x.SHIPPING_CONTAINER_ID })
                .Distinct()
                .ToList();
            var containerIds = details.Select(x => x.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Shipped and closed containers are dropped here. An order whose containers are all
            // shipped still appears, with an empty ShippingContainers list.
            var containers = dbContext.shipping_container.AsNoTracking()
                .Where(x => containerIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS != ShippingContainerStatus.Shipped && x.STATUS != ShippingContainerStatus.Closed)
                .ToList();
            return details.GroupBy(x => x.SHIPPING_ORDER_ID)
                .Select(g => new ShippingContainerInfo
                {
                    ShippingOrderId = g.Key,
                    ShippingContainers = containers.Where(c => g.Any(d => d.SHIPPING_CONTAINER_ID == c.SHIPPING_CONTAINER_ID)).ToList()
                })
                .ToList();
        }
    }
}
