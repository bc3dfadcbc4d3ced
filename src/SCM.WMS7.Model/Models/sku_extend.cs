/*
 * Maps extra text columns for a SKU, keyed by GUID rather than by owner and SKU. Lookups therefore
 * filter on OWNER_ID and SKU_ID, and the key does not rule out more than one row per SKU.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_extend: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_extend")]
    public partial class sku_extend
    {
        public string EXTEND_UDF1 { get; set; }
        public string EXTEND_UDF11 { get; set; }
        public string EXTEND_UDF12 { get; set; }
        public string EXTEND_UDF2 { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
