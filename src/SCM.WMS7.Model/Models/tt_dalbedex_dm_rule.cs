/*
 * Maps tt_dalbedex_dm_rule rows for EF Core, keyed by the string RULE_ID. Each rule has a required
 * QTY, an optional ORDER_AMOUNT_FLOOR and an optional date window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dalbedex_dm_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RULE_ID))]
    [Table("tt_dalbedex_dm_rule")]
    public partial class tt_dalbedex_dm_rule
    {
        public string DM_NAME { get; set; }
        /// <summary>
        /// Nullable like START_DATE, so a rule may have an open-ended window.
        /// </summary>
        public DateTime? END_DATE { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? ORDER_AMOUNT_FLOOR { get; set; }
        public decimal QTY { get; set; }
        public string RULE_ID { get; set; }
        public string SHIPPING_ORDER_SOURCE_SC { get; set; }
        public string SHOP_CODE { get; set; }
        public DateTime? START_DATE { get; set; }
        public string TYPE_SC { get; set; }
    }
}
