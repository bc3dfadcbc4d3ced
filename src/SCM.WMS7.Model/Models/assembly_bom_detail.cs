/*
 * Maps assembly_bom_detail rows keyed by ASSEMBLY_ID with LINE_ID. The WH_ID it also carries is
 * NotMapped, so EF Core neither reads nor writes it, and it stays null on loaded rows until the
 * service layer sets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table assembly_bom_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ASSEMBLY_ID), nameof(LINE_ID))]
    [Table("assembly_bom_detail")]
    public partial class assembly_bom_detail
    {
        /// <summary>
        /// The progress quantities (allocated, assembled, picked, stock-up) are all nullable, so
        /// sums over them need a null check or a fallback such as 0.
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? ASSEMBLED_QTY { get; set; }
        public decimal? ASSEMBLY_BOM_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public decimal? BOM_QTY { get; set; }
        /// <summary>
        /// DIFF_RATE and SCRAP_RATE are non-nullable and read 0 when never set.
        /// </summary>
        public decimal DIFF_RATE { get; set; }
        public string IS_CONSUMABLES { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal SCRAP_RATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        /// <summary>
        /// An int here, while assembly_order holds the same name as int?, so copying from an order
        /// row needs a fallback for null.
        /// </summary>
        public int STOCKUP_STATUS_SC { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string WH_ID { get; set; }
    }
}
