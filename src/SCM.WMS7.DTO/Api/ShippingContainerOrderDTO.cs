/*
 * Summarizes a shipping order in a container view, with its per-SKU detail rows and its order and
 * container quantity totals.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerOrderDTO
    {
        public List<ShippingContainerDetailQuerySKUDTO> Details { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public DateTime? REQUEST_ARRIVAL_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SO_UDF3 { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_SCONTAINER_QTY { get; set; }
        /// <summary>
        /// LineIds, OrderId and ShippingOrderId sit beside the upper-case SHIPPING_ORDER_ID;
        /// nothing in this class keeps the two shipping order id fields equal.
        /// </summary>
        public string LineIds { get; set; }
        public string OrderId { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
