/*
 * Carries one pick line with its order, warehouse, door, route and stop fields, its case, LPN and
 * pack, and the target case and LPN in TO_CASE_ID and TO_LPN_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippPickManualQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string DOOR { get; set; }
        public string EA_UOM_ID { get; set; }
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is a plain int, so it reads 0 when unset rather than null.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string ROUTE { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STOP { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// AVAILABLE_QTY is the only non-nullable quantity here; ALLOCATED_QTY and PACK_QTY can be
        /// null, so sums over them need null handling.
        /// </summary>
        public decimal AVAILABLE_QTY { get; set; }
    }
}
