/*
 * Carries one receiving entry: the receipt and location, a nullable pack quantity and shelf-life
 * days, nullable produce and expire dates, and PRE_LOT_ fields held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    public class ProductReceivingDTO
    {
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string LOC { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PRE_LOT_NO { get; set; }
        public string PRE_LOT_SKU_NAME { get; set; }
        public string PRE_LOT_UOM { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Nullable decimal, so a missing value stays null instead of zero.
        /// </summary>
        public decimal? SHELF_LIFE_DAYS { get; set; }
    }
}
