/*
 * Summarises one shipping order in a wave: its counts, same-SKU rate and quantity, weight and
 * volume totals, with its detail lines held in orderdetail.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePreViewDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal LINE_COUNT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SAME_SKU_RATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal SKU_COUNT { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// orderdetail is null, not empty, until assigned.
        /// </summary>
        public List<ShippingOrderDetailQueryDTO> orderdetail { get; set; }
        /// <summary>
        /// All totals are non-nullable and read 0 when unset.
        /// </summary>
        public decimal TOTAL_ALLOCATED_QTY { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        public decimal TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_PICKED_QTY { get; set; }
        public decimal TOTAL_REVIEWED_QTY { get; set; }
        public decimal TOTAL_SHIPPED_QTY { get; set; }
        public decimal TOTAL_VOLUME { get; set; }
    }
}
