/*
 * Describes one barcode of an owner's SKU, with where the barcode came from, the SKU names and who
 * created it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuBarcodeListQueryDTO
    {
        public string BARCODE { get; set; }
        public string BARCODE_FROM { get; set; }
        public string IS_SKU_BARCODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string GUID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Nullable, so a row without a creation date stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string DOMAIN_NAME { get; set; }
    }
}
