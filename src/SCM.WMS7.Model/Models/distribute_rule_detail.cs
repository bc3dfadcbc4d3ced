/*
 * Maps one row of distribute_rule_detail for Entity Framework Core, keyed on DISTRIBUTE_RULE_ID
 * alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table distribute_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DISTRIBUTE_RULE_ID))]
    [Table("distribute_rule_detail")]
    public partial class distribute_rule_detail
    {
        /// <summary>
        /// The sole key, so one context tracks at most one detail row per rule id.
        /// </summary>
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string IS_BINDING_CONTAINER { get; set; }
        public string IS_CONTAINS_ORDERPOOL { get; set; }
        public string IS_HIDE_LOT { get; set; }
        /// <summary>
        /// An int here, whereas LINE_ID in distribute_rule_relation is a decimal; values passed
        /// between them need a conversion.
        /// </summary>
        public int LINE_ID { get; set; }
        public string ROUND_MODE { get; set; }
        public string SECOND_SURPLUS_HANDLE { get; set; }
        public string SURPLUS_HANDLE { get; set; }
    }
}
