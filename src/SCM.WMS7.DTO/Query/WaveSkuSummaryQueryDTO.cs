/*
 * Holds one SKU's figures within a wave: order, allocated, picked, shipped and pack quantities,
 * along with owner, pack, SKU name and unit IDs.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveSkuSummaryQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        /// <summary>
        /// PICK_CASE_QTY is the only non-nullable quantity here, so it reads 0 when unset while the
        /// other quantities read null.
        /// </summary>
        public decimal PICK_CASE_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? SURPLUS_PICK_CASE_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
