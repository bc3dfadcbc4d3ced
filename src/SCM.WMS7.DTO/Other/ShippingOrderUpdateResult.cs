/*
 * Reports the outcome of a shipping order update: a boolean success flag, message, status fields
 * and order, allocated, picked and shipped totals.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ShippingOrderUpdateResult
    {
        public string CHN_STATUS { get; set; }
        public bool IS_OK { get; set; }
        public string MESSAGE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string STATUS { get; set; }
        public string STATUS_CODE { get; set; }
        /// <summary>
        /// The totals are strings, so numeric use needs parsing first.
        /// </summary>
        public string TOTAL_ALLOCATED_QTY { get; set; }
        public string TOTAL_ORDER_QTY { get; set; }
        public string TOTAL_PICKED_QTY { get; set; }
        public string TOTAL_SHIPPED_QTY { get; set; }
    }
}
