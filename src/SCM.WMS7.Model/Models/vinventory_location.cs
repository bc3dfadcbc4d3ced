/*
 * Maps the vinventory_location view as a keyless Entity Framework Core type, read without change
 * tracking. It gives per-position quantities together with location fields such as AREA_ID,
 * LOC_GROUP and LOC_USAGE_SC.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_location: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_location")]
    public partial class vinventory_location
    {
        public decimal ALLOCATED_QTY { get; set; }
        public string AREA_ID { get; set; }
        public string CASE_ID { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        /// <summary>
        /// PUTAWAY_QTY is the only nullable quantity; the other five are required, so a NULL in any
        /// of them cannot be read.
        /// </summary>
        public decimal? PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STATUS { get; set; }
        public decimal TAKEUP_QTY { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
