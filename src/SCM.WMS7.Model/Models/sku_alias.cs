/*
 * Maps sku_alias, keyed like sku by OWNER_ID with SKU_ID, so each owner's SKU has at most one
 * alias row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_alias: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID))]
    [Table("sku_alias")]
    public partial class sku_alias
    {
        public string CUSTOMER_ALIAS1 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string VENDOR_ALIAS1 { get; set; }
        public string VENDOR_ALIAS2 { get; set; }
        public string VENDOR_ALIAS3 { get; set; }
        public string VENDOR_ALIAS4 { get; set; }
        public string VENDOR_ALIAS5 { get; set; }
        /// <summary>
        /// WH_ID is outside the key, so one owner's SKU cannot have two alias rows that differ only
        /// by WH_ID.
        /// </summary>
        public string WH_ID { get; set; }
    }
}
