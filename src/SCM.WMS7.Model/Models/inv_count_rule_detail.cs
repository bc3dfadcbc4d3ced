/*
 * Maps per-field settings of a count rule to inv_count_rule_detail, keyed by INVCOUNT_RULE_ID and
 * SEQ_NO, so a rule can list one FIELD_ID several times but each SEQ_NO only once, with string
 * flags for first-count and recount scanning and tracking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_RULE_ID), nameof(SEQ_NO))]
    [Table("inv_count_rule_detail")]
    public partial class inv_count_rule_detail
    {
        public string FIELD_ID { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string IS_FST_COUNT_SCAN { get; set; }
        public string IS_FST_COUNT_TRACKING { get; set; }
        public string IS_REC_COUNT_SCAN { get; set; }
        public string IS_REC_COUNT_TRACKING { get; set; }
        public decimal SEQ_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
