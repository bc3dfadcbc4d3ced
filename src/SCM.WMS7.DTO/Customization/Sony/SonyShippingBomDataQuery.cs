/*
 * Holds one shipping order line with its BOM quantity: line, owner, SKU, lot attribute, status
 * with its description, and ordered, picked and shipped quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class SonyShippingBomDataQuery
    {
        public decimal? BOM_QTY { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string ORDER_STATUS_SC_DESCR { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
