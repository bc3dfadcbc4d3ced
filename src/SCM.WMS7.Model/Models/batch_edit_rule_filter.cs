/*
 * Maps batch_edit_rule_filter rows keyed by GUID. Each row holds a field, an operator, a value and
 * a logic word tied to a RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table batch_edit_rule_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("batch_edit_rule_filter")]
    public partial class batch_edit_rule_filter
    {
        public string FILTER_FIELD { get; set; }
        /// <summary>
        /// A string here, while the detail table numbers its lines with decimals, so the two cannot
        /// be compared directly.
        /// </summary>
        public string FILTER_LINE_ID { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string RULE_ID { get; set; }
    }
}
