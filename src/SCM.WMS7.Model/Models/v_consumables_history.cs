/*
 * Reads rows of the v_consumables_history view as keyless, untracked objects. Each row records a
 * consumable used against an order, carton and packing, along with the rule and rule set that
 * matched it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_consumables_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_consumables_history")]
    public partial class v_consumables_history
    {
        public string BUSINESS_TYPE { get; set; }
        public string CARTON_NO { get; set; }
        public string CONSUMABLES_ID { get; set; }
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_NAME { get; set; }
        public string CONSUMP_CONFIRM { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Flag columns such as this one and CONSUMP_CONFIRM are plain strings, compared as text
        /// rather than as booleans.
        /// </summary>
        public string IS_SUB_INV_QTY { get; set; }
        public string ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string REVERSE_MARKING { get; set; }
        public string RULE_SET_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        /// <summary>
        /// Nullable, so a row may have no recorded quantity.
        /// </summary>
        public decimal? USE_QTY { get; set; }
    }
}
