/*
 * Maps tt_dalbedex_quality_detail rows for EF Core, keyed by GUID alone, so several rows may share
 * a QUALITY_ID and LINE_ID without clashing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dalbedex_quality_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_dalbedex_quality_detail")]
    public partial class tt_dalbedex_quality_detail
    {
        public string GUID { get; set; }
        public string INV_CODE { get; set; }
        /// <summary>
        /// A required decimal, so an unset value is written as 0, not left empty.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public DateTime? LPN_SKU_END_DATE { get; set; }
        public DateTime? LPN_SKU_START_DATE { get; set; }
        public string MACHINE_NUMBER { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string PRODUCTION_TEAM { get; set; }
        public string QUALITY_ID { get; set; }
        /// <summary>
        /// Nullable, so a line may carry no transfer quantity.
        /// </summary>
        public decimal? TRANSFER_QTY { get; set; }
    }
}
