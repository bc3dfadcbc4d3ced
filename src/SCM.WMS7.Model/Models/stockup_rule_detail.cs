/*
 * Maps the stockup_rule_detail table for Entity Framework Core with STOCKUP_RULE_ID and FIELD_ID
 * together as the key. One rule can therefore hold at most one row per FIELD_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table stockup_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STOCKUP_RULE_ID), nameof(FIELD_ID))]
    [Table("stockup_rule_detail")]
    public partial class stockup_rule_detail
    {
        public string FIELD_ID { get; set; }
        public string IS_STOCKUP_LOTATTR { get; set; }
        public string IS_STOCKUP_SCAN { get; set; }
        public string IS_STOCKUP_SHOW { get; set; }
        public string IS_STOCKUP_TRACKING { get; set; }
        public string MUST_BE_MATCHED { get; set; }
        /// <summary>
        /// STOCKUPFIELD, STOCKUP_FIELD and STOCKUP_RULE_FIELD are three separate columns despite
        /// their similar names.
        /// </summary>
        public string STOCKUPFIELD { get; set; }
        public string STOCKUP_FIELD { get; set; }
        /// <summary>
        /// A non-nullable decimal, so an unset priority is saved as 0 and rows within one rule can
        /// tie.
        /// </summary>
        public decimal STOCKUP_PRIORITY { get; set; }
        public string STOCKUP_RULE_FIELD { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
    }
}
