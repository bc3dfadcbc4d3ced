/*
 * Carries one shipping-order line of a wave for picking: ordered, allocated, picked and sowing
 * quantities, status code and text, roll and roll-grid numbers, SKU property and the IS_HAS_SUIT
 * flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SonyPickQuery
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public bool IS_HAS_SUIT { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string ORDER_STATUS_DESCR { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is an int and IS_HAS_SUIT a bool, so both read 0 or false when unset,
        /// while the quantities stay null.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string ROLL_GRID_NO { get; set; }
        public string ROLL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_PROPERTY_DESCR { get; set; }
        public decimal? SOWING_QTY { get; set; }
        public string WAVE_ID { get; set; }
    }
}
