/*
 * Maps one row of early_warning_rule for Entity Framework Core, keyed on EARLY_WARNING_RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(EARLY_WARNING_RULE_ID))]
    [Table("early_warning_rule")]
    public partial class early_warning_rule
    {
        /// <summary>
        /// The key. early_warning_rule_detail and early_warning_rule_notice both carry a column of
        /// the same name.
        /// </summary>
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string EARLY_WARNING_MODULE { get; set; }
        public string EARLY_WARNING_TYPE { get; set; }
        /// <summary>
        /// A string rather than a boolean, so active rules are selected by comparing text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string TIMER_ID { get; set; }
    }
}
