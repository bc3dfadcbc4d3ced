/*
 * Holds a SKU's material figures for an owner: receipt, shipping and adjustment amounts in LPN and
 * ton, volume, tax settings, an effective period, audit fields and the date split into year, month
 * and day strings.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_material row as the UI edits and lists it (registered against sku_material with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuMaterialDto
    {
        public decimal? ADJUST_LPN_IN { get; set; }
        public decimal? ADJUST_LPN_OUT { get; set; }
        public decimal? ADJUST_TON_IN { get; set; }
        public decimal? ADJUST_TON_OUT { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DAY { get; set; }
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public string MONTH { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? RECEIPT_LPN { get; set; }
        public decimal? RECEIPT_TON { get; set; }
        /// <summary>
        /// SHIPPING_LPN and SHIPPING_TON are non-nullable, so an unset row shows 0 where the
        /// receipt and adjustment figures would show null.
        /// </summary>
        public decimal SHIPPING_LPN { get; set; }
        public decimal SHIPPING_TON { get; set; }
        public string SKU_ID { get; set; }
        public int TAX_RATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VOLUME { get; set; }
        public string YEAR { get; set; }
        public string YEAR_MONTH_DAY { get; set; }
        /// <summary>
        /// EFFECTIVE_DATE is a nullable decimal while EXPIRE_DATE is a DateTime?, so the two cannot
        /// be compared without converting one.
        /// </summary>
        public decimal? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
    }
}
