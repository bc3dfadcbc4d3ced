/*
 * Maps tt_transfer_order_detail rows for EF Core with the composite key TRANSFER_ORDER_ID then
 * LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_transfer_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRANSFER_ORDER_ID), nameof(LINE_ID))]
    [Table("tt_transfer_order_detail")]
    public partial class tt_transfer_order_detail
    {
        /// <summary>
        /// Unique only within an order: rows A/1 and B/1 can coexist, but a second A/1 clashes.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOT_ATTR02 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string TRANSFER_ORDER_ID { get; set; }
    }
}
