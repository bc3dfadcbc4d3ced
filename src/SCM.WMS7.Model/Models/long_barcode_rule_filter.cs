/*
 * Maps the long_barcode_rule_filter table for EF Core with a composite key of LONG_BARCODE_RULE_ID
 * and then LINE_ID, so a key lookup such as Find must pass both values in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table long_barcode_rule_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LONG_BARCODE_RULE_ID), nameof(LINE_ID))]
    [Table("long_barcode_rule_filter")]
    public partial class long_barcode_rule_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        /// <summary>
        /// LINE_ID is a decimal, so a key lookup must pass a decimal: Find(ruleId, 1m) matches the
        /// property type, while Find(ruleId, 1) passes an int and EF Core rejects it for the type
        /// mismatch.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
