/*
 * Holds one imported SKU material row; receipt and adjustment figures arrive as text, while
 * shipping figures, volume and the effective period are already typed.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuMaterialImportDto
    {
        /// <summary>
        /// These strings must be parsed before they fit the decimal fields of SkuMaterialDto.
        /// </summary>
        public string ADJUST_LPN_IN { get; set; }
        public string ADJUST_LPN_OUT { get; set; }
        public string ADJUST_TON_IN { get; set; }
        public string ADJUST_TON_OUT { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_LPN { get; set; }
        public string RECEIPT_TON { get; set; }
        public decimal? SHIPPING_LPN { get; set; }
        public decimal? SHIPPING_TON { get; set; }
        public string SKU_ID { get; set; }
        public decimal? VOLUME { get; set; }
    }
}
