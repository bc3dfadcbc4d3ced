/*
 * Maps the vinv_lot view as a keyless Entity Framework Core type, so rows can be queried but are
 * never change-tracked or written through SaveChanges. HOLD_QTY is required, while INV_QTY and the
 * three dates may be NULL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_lot: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_lot")]
    public partial class vinv_lot
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
