/*
 * Reports one shipping order line for a SKU with its external order, spec and serial flag. It also
 * holds the full set of progress quantities: original, ordered, preallocated, allocated, stockup,
 * picked, scanned, reviewed, REP_QTY, REP_CONFIRM_QTY and shipped. All quantities are nullable
 * decimals, so an unset stage reads null rather than 0. IS_SERIAL is a string, not a bool, so its
 * values are whatever the filler puts there.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuGroupShippingOrderDetail
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string IS_SERIAL { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PREALLOCATED_QTY { get; set; }
        public decimal? REP_CONFIRM_QTY { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_SPEC { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
    }
}
