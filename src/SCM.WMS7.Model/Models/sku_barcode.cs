/*
 * Maps sku_barcode, keyed like sku by OWNER_ID with SKU_ID, so each owner's SKU has at most one
 * barcode row, holding fifteen free-text B_UDF columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_barcode: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID))]
    [Table("sku_barcode")]
    public partial class sku_barcode
    {
        /// <summary>
        /// The B_UDF properties are in text order (1, 10 to 15, then 2 to 9); mapping is by name,
        /// so the order does not matter.
        /// </summary>
        public string B_UDF1 { get; set; }
        public string B_UDF10 { get; set; }
        public string B_UDF11 { get; set; }
        public string B_UDF12 { get; set; }
        public string B_UDF13 { get; set; }
        public string B_UDF14 { get; set; }
        public string B_UDF15 { get; set; }
        public string B_UDF2 { get; set; }
        public string B_UDF3 { get; set; }
        public string B_UDF4 { get; set; }
        public string B_UDF5 { get; set; }
        public string B_UDF6 { get; set; }
        public string B_UDF7 { get; set; }
        public string B_UDF8 { get; set; }
        public string B_UDF9 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// WH_ID is not part of the key, so two rows for one owner's SKU cannot differ only by
        /// warehouse.
        /// </summary>
        public string WH_ID { get; set; }
    }
}
