/*
 * Maps the lpn_bom table for EF Core, one row per pair of BOM_ID and LPN_ID, which together form
 * the composite key in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lpn_bom: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BOM_ID), nameof(LPN_ID))]
    [Table("lpn_bom")]
    public partial class lpn_bom
    {
        public decimal? ALLOCATED_SET_QTY { get; set; }
        public string ASSEMBLY_PART_NAME { get; set; }
        public string BOM_ID { get; set; }
        public string BOM_NAME { get; set; }
        public decimal? COMPLETE_SET_QTY { get; set; }
        /// <summary>
        /// COMPLETE_SET_STATUS is a non-nullable int and is 0 on a new object, while the allocated,
        /// complete, picked and stock-up set quantities are nullable decimals.
        /// </summary>
        public int COMPLETE_SET_STATUS { get; set; }
        public string LPN_BOM_UDF10 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_SET_QTY { get; set; }
        public decimal? STOCKUP_SET_QTY { get; set; }
    }
}
