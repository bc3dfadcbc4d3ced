/*
 * Maps group_support_rule rows through EF Core, one per GROUP_SUPPORT_RULE_ID, with four string
 * flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table group_support_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GROUP_SUPPORT_RULE_ID))]
    [Table("group_support_rule")]
    public partial class group_support_rule
    {
        /// <summary>
        /// Same name as a non-key column of group_support_strategy.
        /// </summary>
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// The flags are strings, matched as text.
        /// </summary>
        public string IS_MIX_LOT_ATTRIBUTE { get; set; }
        public string IS_MIX_SKU { get; set; }
        public string IS_TAILBOX_PALLET { get; set; }
    }
}
