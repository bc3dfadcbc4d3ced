/*
 * Maps one row of disassembly_bom_detail for Entity Framework Core, keyed on DISASSEMBLY_ID
 * together with LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table disassembly_bom_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DISASSEMBLY_ID), nameof(LINE_ID))]
    [Table("disassembly_bom_detail")]
    public partial class disassembly_bom_detail
    {
        /// <summary>
        /// Nullable, as are DISASSEMBLY_BOM_QTY and DISASSEMBLY_CONFIRM_QTY, so arithmetic on them
        /// has to handle a missing value.
        /// </summary>
        public decimal? BOM_QTY { get; set; }
        /// <summary>
        /// Non-nullable like SCRAP_RATE, so both rates read as 0 on a new instance and can never be
        /// NULL in a loaded row.
        /// </summary>
        public decimal DIFF_RATE { get; set; }
        public decimal? DISASSEMBLY_BOM_QTY { get; set; }
        public decimal? DISASSEMBLY_CONFIRM_QTY { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SCRAP_RATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
