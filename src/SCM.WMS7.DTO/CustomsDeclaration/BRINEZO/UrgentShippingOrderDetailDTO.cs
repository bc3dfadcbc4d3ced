/*
 * Describes one order line in an urgent shipment: order references, ordered and shipped
 * quantities, and a difference quantity, all nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class UrgentShippingOrderDetailDTO
    {
        public decimal? DIFFERENCE_QTY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? SHIPPING_ORDER_LINE_ID { get; set; }
    }
}
