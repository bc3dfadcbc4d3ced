/*
 * Holds a reduced form of SkuRelatedVendorEditDTO: the same ids, names, IS_ACTIVE and the first
 * two SRV_UDF strings. It has no WH_ID, IS_GLOBAL, QC values, VENDOR_SKU_ID, or SRV_UDF3 to
 * SRV_UDF5.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuRelatedVendorEditNewDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SRV_UDF1 { get; set; }
        public string SRV_UDF2 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
