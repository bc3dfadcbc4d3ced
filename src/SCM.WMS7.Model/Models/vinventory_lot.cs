/*
 * Maps the vinventory_lot view as a keyless Entity Framework Core type. Each row holds a SKU's lot
 * identifiers (EXTERNAL_LOT, LOT_ATTR12, LOT_ATTR13, RECEIPT_ID), its location and LPN, and
 * INV_QTY, which is non-nullable and so must always come back from the view with a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_lot: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_lot")]
    public partial class vinventory_lot
    {
        public string EXTERNAL_LOT { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
