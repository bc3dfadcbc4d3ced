/*
 * Maps group_support_strategy rows through EF Core under a composite key of
 * GROUP_SUPPORT_STRATEGY_ID then LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table group_support_strategy: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GROUP_SUPPORT_STRATEGY_ID), nameof(LINE_ID))]
    [Table("group_support_strategy")]
    public partial class group_support_strategy
    {
        public string BIG_SKU_FIRST_CONTAINER_ID { get; set; }
        public string GROUP_SUPPORT_RULE_ID { get; set; }
        public string GROUP_SUPPORT_STRATEGY_ID { get; set; }
        public string GROUP_SUPPORT_STRATEGY_NAME { get; set; }
        public string IS_SAME_PACKING { get; set; }
        public string IS_SYS_CREATED { get; set; }
        /// <summary>
        /// Second key part. It is an int here, not the decimal used by other LINE_ID keys, so Find
        /// takes (ID, 1), not (ID, 1m).
        /// </summary>
        public int LINE_ID { get; set; }
        public string SKU_FIRST_CONTAINER_ID { get; set; }
        public string SKU_SECOND_CONTAINER_ID { get; set; }
    }
}
