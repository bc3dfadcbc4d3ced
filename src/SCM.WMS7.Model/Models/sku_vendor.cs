/*
 * Maps the sku_vendor table for Entity Framework Core with SKU_VENDOR_GUID as the key.
 * SKU_VENDOR_ID is an ordinary column outside the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_vendor: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_VENDOR_GUID))]
    [Table("sku_vendor")]
    public partial class sku_vendor
    {
        /// <summary>
        /// IS_ACTIVE and IS_GLOBAL_LOT are strings rather than bool, so the type enforces no fixed
        /// set of values.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL_LOT { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// PRODUCE_DATE_BEGIN and PRODUCE_DATE_END are both nullable, so either end of the range
        /// can be open. Nothing here checks that BEGIN comes before END.
        /// </summary>
        public DateTime? PRODUCE_DATE_BEGIN { get; set; }
        public DateTime? PRODUCE_DATE_END { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_VENDOR_GUID { get; set; }
        public string SKU_VENDOR_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public DateTime? VALIDITY_PERIOD_DATE { get; set; }
        public string VALIDITY_PERIOD_TYPE { get; set; }
    }
}
