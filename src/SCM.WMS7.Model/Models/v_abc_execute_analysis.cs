/*
 * Reads rows of the v_abc_execute_analysis view as keyless, untracked objects, each carrying one
 * shipped quantity with its order, SKU, owner, zone, area and class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_abc_execute_analysis: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_abc_execute_analysis")]
    public partial class v_abc_execute_analysis
    {
        public string OWNER_ID { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        /// <summary>
        /// Nullable; LINQ and SQL sums over this column skip nulls and do not fail on them.
        /// </summary>
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string AREA_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
    }
}
