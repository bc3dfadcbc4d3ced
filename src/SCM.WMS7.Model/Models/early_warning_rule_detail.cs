/*
 * Maps one row of early_warning_rule_detail for Entity Framework Core, keyed on GUID. Each row
 * holds one threshold test, its comparison fields and a summary dimension.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("early_warning_rule_detail")]
    public partial class early_warning_rule_detail
    {
        public string COMPARE_FIELD { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Not part of the key, so the same rule id and line number may repeat across rows with
        /// different GUID values.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string PROCESS_FIELD { get; set; }
        public string PROCESS_FIELD_VALUE { get; set; }
        public string PROCESS_MODE { get; set; }
        public string SUMMARY_DIMENSION { get; set; }
        /// <summary>
        /// THRESHOLD_BEGIN_VALUE and THRESHOLD_END_VALUE are strings. Any numeric or date
        /// comparison has to parse them first and deal with text that does not parse.
        /// </summary>
        public string THRESHOLD_BEGIN_VALUE { get; set; }
        public string THRESHOLD_END_VALUE { get; set; }
        public string THRESHOLD_FIELD { get; set; }
        public string THRESHOLD_OPERATION { get; set; }
        /// <summary>
        /// A string, like IS_ACTIVE on early_warning_rule.
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
