/*
 * Describes one replenishment line for a SKU and owner: replenishment and task quantities,
 * AVAILABLE_QTY and TO_AVAILABLE_QTY, pack id and quantity, the related shipping order and wave,
 * IS_LOW_MIN and PRIPRITY strings. All quantities are nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReplenishmentRenturn
    {
        public string IS_LOW_MIN { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRIPRITY { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TO_AVAILABLE_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
