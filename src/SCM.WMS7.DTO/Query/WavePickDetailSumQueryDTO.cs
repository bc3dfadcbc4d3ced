/*
 * Carries a wave pick line keyed by wave, line, pick, location, lot and LPN, with its quantities.
 * Lot attributes, SKU user fields and pack details are nested as objects rather than flat columns.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePickDetailSumQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        /// <summary>
        /// A nested LotAttributeQueryDTO that stays null until assigned, so readers must check it
        /// before reaching its members.
        /// </summary>
        public LotAttributeQueryDTO LOT_ATTRIBUTE { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// All quantity properties here are nullable decimals, so each reads null until set.
        /// </summary>
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        /// <summary>
        /// Null, not an empty list, until assigned.
        /// </summary>
        public List<PackDetailQueryDTO> PackDetails { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public SkuUdfQueryDTO SKU_UDF { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string WAVE_ID { get; set; }
        public decimal? WAVE_LINE_ID { get; set; }
    }
}
