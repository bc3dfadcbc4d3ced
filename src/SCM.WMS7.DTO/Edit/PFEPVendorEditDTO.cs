/*
 * Links a SKU to a vendor for an owner under PFEP_VENDOR_ID, with its active, global and skip-QC
 * flags held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PFEPVendorEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL { get; set; }
        public string IS_SKIP_QC { get; set; }
        public string OWNER_ID { get; set; }
        public string PFEP_VENDOR_ID { get; set; }
        public string SKU_GID { get; set; }
        public string SKU_ID { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
