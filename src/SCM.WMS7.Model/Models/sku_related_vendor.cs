/*
 * Maps the vendors linked to a SKU, keyed by SKU_ID, OWNER_ID and VENDOR_ID in that order, so each
 * owner's SKU has at most one row per vendor. The owner, SKU and vendor names are stored beside
 * their ids, so these copies do not follow a name changed in another table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_related_vendor: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_ID), nameof(OWNER_ID), nameof(VENDOR_ID))]
    [Table("sku_related_vendor")]
    public partial class sku_related_vendor
    {
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public decimal? QC_GOOD_COUNT { get; set; }
        public DateTime? QC_LAST_DATE { get; set; }
        /// <summary>
        /// QC_SKIP_COUNT is required while QC_GOOD_COUNT is nullable, so a new row holds a skip
        /// count of 0 until it is set.
        /// </summary>
        public decimal QC_SKIP_COUNT { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SRV_UDF1 { get; set; }
        public string SRV_UDF2 { get; set; }
        public string SRV_UDF3 { get; set; }
        public string SRV_UDF4 { get; set; }
        public string SRV_UDF5 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string VENDOR_SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
