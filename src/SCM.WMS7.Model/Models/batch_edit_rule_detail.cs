/*
 * Maps batch_edit_rule_detail rows keyed by RULE_ID with RULE_LINE_ID. Each row pairs a field with
 * the way its value is set and with defaults for text or a reference code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table batch_edit_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RULE_ID), nameof(RULE_LINE_ID))]
    [Table("batch_edit_rule_detail")]
    public partial class batch_edit_rule_detail
    {
        public string FIELD_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string REFERENCE_CODE { get; set; }
        public string REFERENCE_DEFAULT { get; set; }
        public string RULE_ID { get; set; }
        /// <summary>
        /// Key part. Two lines of one rule left at the default 0 would share the key.
        /// </summary>
        public decimal RULE_LINE_ID { get; set; }
        public string SET_VALUE_WAY { get; set; }
        /// <summary>
        /// Stored only; no splitting happens in this class.
        /// </summary>
        public string SPLIT_CHAR { get; set; }
        public string TEXT_DEFAULT { get; set; }
    }
}
