/*
 * Entity Framework Core maps this class onto the receipt_pallets_detail table, one property per
 * column of the same name, with GUID as the single-column key used to find, update and delete a
 * row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_pallets_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("receipt_pallets_detail")]
    public partial class receipt_pallets_detail
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        public string LPN_CODE { get; set; }
        public string LPN_NAME { get; set; }
        /// <summary>
        /// Non-nullable decimal, so a row saved without setting it stores 0.
        /// </summary>
        public decimal PALLET_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
