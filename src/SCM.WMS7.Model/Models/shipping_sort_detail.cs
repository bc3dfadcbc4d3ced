/*
 * Maps shipping_sort_detail as a keyless entity. EF Core reads its rows but never tracks them, and
 * SaveChanges cannot insert, update or delete through this type. Nothing in the mapping keeps two
 * rows from being identical.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_sort_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shipping_sort_detail")]
    public partial class shipping_sort_detail
    {
        public string LPN_ID { get; set; }
        public decimal LPN_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PACKED_DATE { get; set; }
        public string PACKED_IND { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_UOM { get; set; }
        public decimal PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public decimal PICK_LINE_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public int STATUS { get; set; }
        public string UOM_ID { get; set; }
    }
}
