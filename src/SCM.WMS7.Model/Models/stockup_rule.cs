/*
 * Maps the stockup_rule table for Entity Framework Core with STOCKUP_RULE_ID as the key. The
 * stockup_rule_detail rows repeat this value as the first part of their own key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table stockup_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STOCKUP_RULE_ID))]
    [Table("stockup_rule")]
    public partial class stockup_rule
    {
        /// <summary>
        /// DEVICE_TASK_CONSTRAINTS_ID and TRACKING_LPN_CONSTRAINTS_ID are plain strings, and this
        /// class declares no navigation property for them.
        /// </summary>
        public string DEVICE_TASK_CONSTRAINTS_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// IS_ACTIVE and the other IS_ flags are strings, not bool, so the type enforces no fixed
        /// set of values.
        /// </summary>
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_WHOLE_ORDER_STOCK { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string STOCK_SETTING { get; set; }
        public string ST_UDF1 { get; set; }
        public string TRACKING_LPN_CONSTRAINTS_ID { get; set; }
        public string TRACKING_NO_VERIFICATION { get; set; }
    }
}
