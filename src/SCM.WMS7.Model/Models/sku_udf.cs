/*
 * Maps the sku_udf table for EF Core: one row per owner and SKU, carrying text columns for SKU and
 * shipping-order values, plus IdGuid, which is not a column and is never read from or written to
 * the table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_udf: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID))]
    [Table("sku_udf")]
    public partial class sku_udf
    {
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string IdGuid { get; set; }
        /// <summary>
        /// OWNER_ID and SKU_ID together form the key, so the same SKU under two owners is two
        /// separate rows.
        /// </summary>
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Not part of the key, so each owner and SKU row holds at most one shipping order id.
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_UDF1 { get; set; }
        public string SKU_UDF10 { get; set; }
        public string SKU_UDF2 { get; set; }
        public string SKU_UDF3 { get; set; }
        public string SKU_UDF4 { get; set; }
        public string SKU_UDF5 { get; set; }
        public string SKU_UDF6 { get; set; }
        public string SKU_UDF7 { get; set; }
        public string SKU_UDF8 { get; set; }
        public string SKU_UDF9 { get; set; }
        public string SO_REMARK { get; set; }
        public string SO_UDF1 { get; set; }
        public string SO_UDF5 { get; set; }
        public string WH_ID { get; set; }
    }
}
