/*
 * Holds one shipping order line for a query result: owner, SKU, one lot attribute, status code
 * with its description, and ordered, allocated, picked and shipped quantities, all nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class SonyOrderDetailDataQuery
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string ORDER_STATUS_DESCR { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_PROPERTY_DESCR { get; set; }
    }
}
