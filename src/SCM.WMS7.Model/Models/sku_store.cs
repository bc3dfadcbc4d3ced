/*
 * Maps rows of the sku_store table to objects for Entity Framework Core, one property per column,
 * with the string GUID alone as the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_store: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_store")]
    public partial class sku_store
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_SKU_ID { get; set; }
        /// <summary>
        /// This is the only key column. A context tracks at most one instance per GUID value, so
        /// the value must be set and distinct before a row is added.
        /// </summary>
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_STORE_STATUS { get; set; }
    }
}
