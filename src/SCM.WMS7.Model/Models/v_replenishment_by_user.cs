/*
 * Maps the keyless view v_replenishment_by_user for EF Core, with properties bound to same-named
 * columns and rows read untracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_replenishment_by_user: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_replenishment_by_user")]
    public partial class v_replenishment_by_user
    {
        public string CASE_UOM_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string IS_PRINT { get; set; }
        public string LPN_UOM_ID { get; set; }
        /// <summary>
        /// A string column beside REPLENISHMENT_ID; nothing here links the two.
        /// </summary>
        public string ORIGINAL_REPLENISHMENT_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY and REP_TASK_QTY are decimal?, so arithmetic on them yields null when either is
        /// null.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        /// <summary>
        /// A string here, unlike the int status columns in most other views. Filters must compare
        /// text.
        /// </summary>
        public string REPLENISHMENT_STATUS_SC { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LOC { get; set; }
        public string UOM_ID { get; set; }
    }
}
