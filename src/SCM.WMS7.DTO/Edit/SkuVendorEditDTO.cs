/*
 * Holds one SKU vendor lot record with produce-date bounds, a validity period and update audit
 * fields, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuVendorEditDTO
    {
        /// <summary>
        /// SKU_VENDOR_GUID and SKU_VENDOR_ID are two separate keys; nothing ties one to the other.
        /// </summary>
        public string SKU_VENDOR_GUID { get; set; }
        public string SKU_VENDOR_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL_LOT { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// The bounds are nullable, with no check that BEGIN precedes END or that PRODUCE_DATE lies
        /// between them.
        /// </summary>
        public DateTime? PRODUCE_DATE_BEGIN { get; set; }
        public DateTime? PRODUCE_DATE_END { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public DateTime? VALIDITY_PERIOD_DATE { get; set; }
        public string VALIDITY_PERIOD_TYPE { get; set; }
    }
}
