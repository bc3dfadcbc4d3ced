/*
 * Maps rows of the inv_lot table through EF Core, keyed by LOT, with per-lot quantities held as
 * non-nullable decimals that start at 0 on new objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_lot: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOT))]
    [Table("inv_lot")]
    public partial class inv_lot
    {
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOT { get; set; }
        public decimal? NET_WGT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal TAKEUP_QTY { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public decimal VOLUME { get; set; }
        /// <summary>
        /// Reference navigation to lot_attribute; it stays null unless it is loaded, for example
        /// with Include, or through lazy loading when that is turned on.
        /// </summary>
        public virtual lot_attribute lot_attribute { get; set; }
    }
}
