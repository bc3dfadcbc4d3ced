/*
 * Maps terminal_operate_statistics rows for EF Core, keyed by GUID. Each row holds a required
 * OPERATE_SECOND, optional effective and invalid seconds, and optional scan start and end times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table terminal_operate_statistics: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("terminal_operate_statistics")]
    public partial class terminal_operate_statistics
    {
        public string GUID { get; set; }
        /// <summary>
        /// Nullable, unlike OPERATE_SECOND.
        /// </summary>
        public decimal? EFFECTIVE_OPERATE_SECOND { get; set; }
        public string FUNCTION_NAME { get; set; }
        public decimal? INVALID_OPERATE_SECOND { get; set; }
        public string LOC { get; set; }
        public string LPN { get; set; }
        public string MODEL_NAME { get; set; }
        public string OPERATED_BY { get; set; }
        /// <summary>
        /// The only required number in this class: a NULL in the column fails materialization, and
        /// an unset value is written as 0.
        /// </summary>
        public decimal OPERATE_SECOND { get; set; }
        public string ORDER_NUMBER { get; set; }
        public string OWNER { get; set; }
        public decimal? QTY { get; set; }
        public DateTime? SCAN_END_TIME { get; set; }
        public DateTime? SCAN_START_TIME { get; set; }
        public string SKU { get; set; }
        public string UOM_ID { get; set; }
    }
}
