/*
 * Describes one pick task returned for a wave: location, area and group, lot and LPN, owner,
 * customer and SKU, pack and picked quantities, and ids tying it to its order, stockup line,
 * preallocation and replenishment task.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WavePickTaskReturn
    {
        public string AREA_ID { get; set; }
        public string FCL_LOGO { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY and PICKED_QTY are non-nullable and read 0 when unset, while ORDER_LINE_ID is
        /// nullable.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string PREALLOCATE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string STOCKUP_LINE_ID { get; set; }
        public string UDF1 { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string REPLENISHMENT_TASK_ID { get; set; }
        public string REPLENISHMENT_STATUS { get; set; }
    }
}
