/*
 * Maps tt_valvatra_maintenance_order_detail rows for EF Core with the composite key
 * MAINTENANCE_ORDER_ID then LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_valvatra_maintenance_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_ORDER_ID), nameof(LINE_ID))]
    [Table("tt_valvatra_maintenance_order_detail")]
    public partial class tt_valvatra_maintenance_order_detail
    {
        public decimal LINE_ID { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public decimal? MAINTENANCE_QTY { get; set; }
    }
}
