/*
 * Describes one order line in a wave's stockup: order, wave, owner and customer keys, SKU and
 * pack, order dates and priority, and original, pool, distribute, distributed, stockup and pallet
 * quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveOrderStockupDetail
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// All quantities are nullable decimals, so arithmetic on them needs to coalesce nulls.
        /// </summary>
        public decimal? DISTRIBUTED_QTY { get; set; }
        public decimal? DISTRIBUTE_QTY { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? ORDERPOOL_QTY { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public DateTime? ORDER_DATE2 { get; set; }
        public string ORDER_PRIOR { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PALLET_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        /// <summary>
        /// Non-nullable int defaulting to 0, so rows never given an order all share 0.
        /// </summary>
        public int SortNo { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UOM_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
