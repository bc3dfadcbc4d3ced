/*
 * Holds the header of an in-transit record that ties a shipping order, its owners and source
 * warehouse to a destination warehouse and a receipt. Rows are keyed by INTRANSIT_ID alone, and
 * every date is nullable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_intransit: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INTRANSIT_ID))]
    [Table("shipping_intransit")]
    public partial class shipping_intransit
    {
        public string DEST_WHGID { get; set; }
        public string DEST_WHID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public DateTime? INTRANSIT_DATE { get; set; }
        /// <summary>
        /// Sole key. shipping_intransit_detail and shipping_intransit_status carry a column of the
        /// same name, and in the detail table it is part of the key.
        /// </summary>
        public string INTRANSIT_ID { get; set; }
        public string INTRANSIT_STATUS { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SUBMIT_BY { get; set; }
        public DateTime? SUBMIT_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
