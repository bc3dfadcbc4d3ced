/*
 * Maps the v_shipping_stockup_assign_task view for EF Core queries only. Rows are untracked and
 * carry location, zone, wave and designation data for stockup assignment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_stockup_assign_task: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_stockup_assign_task")]
    public partial class v_shipping_stockup_assign_task
    {
        public string AREA_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// IS_DESIGNATE and DESIGNATE_BY are strings that may be null; only LINE_ID and
        /// STOCKUP_STATUS_SC are guaranteed to hold a value.
        /// </summary>
        public string IS_DESIGNATE { get; set; }
        public string DESIGNATE_BY { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is an int, while ORDER_TYPE_SC, LOC_USAGE_SC and CUSTOMER_TYPE_PSC are
        /// strings, so filters compare the status as a number and the other codes as text.
        /// </summary>
        public int STOCKUP_STATUS_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
    }
}
