/*
 * Holds one SKU-vendor relation with display names beside the ids, QC counters, a date and five
 * free SRV_UDF strings. There is no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuRelatedVendorEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        /// <summary>
        /// QC_GOOD_COUNT is nullable but QC_SKIP_COUNT is not, so an unset skip count reads 0 while
        /// an unset good count stays null.
        /// </summary>
        public decimal? QC_GOOD_COUNT { get; set; }
        public decimal QC_SKIP_COUNT { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        /// <summary>
        /// QC_LAST_DATE is nullable, so the date can be absent.
        /// </summary>
        public DateTime? QC_LAST_DATE { get; set; }
        public string SRV_UDF1 { get; set; }
        public string SRV_UDF2 { get; set; }
        public string SRV_UDF3 { get; set; }
        public string SRV_UDF4 { get; set; }
        public string SRV_UDF5 { get; set; }
        public string VENDOR_SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
