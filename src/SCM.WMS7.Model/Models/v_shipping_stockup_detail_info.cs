/*
 * Maps the v_shipping_stockup_detail_info view for EF Core queries only. It adds seeding-location,
 * rotation-rule and wave division data to stockup lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_stockup_detail_info: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_stockup_detail_info")]
    public partial class v_shipping_stockup_detail_info
    {
        /// <summary>
        /// ALLOCATED_QTY, PICKED_QTY and STOCKUP_QTY are all nullable, so arithmetic on them yields
        /// null when any operand is null. For example, 5 + null gives null.
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRY_DATE { get; set; }
        /// <summary>
        /// LINE_ID and STOCKUP_STATUS_SC are the only non-nullable columns; a NULL in either makes
        /// EF Core throw while reading the row.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? ROTATION_RULE_ID { get; set; }
        public string RULE_TYPE { get; set; }
        public string SEED_LOC_ID { get; set; }
        public string SEED_WALL_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string WAVE_WORK_DIV_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
