/*
 * Maps difference rules to inv_count_difference_rule keyed by INVCOUNT_DIFF_RULE_ID alone, with
 * every setting, including the earliest and lately choices for overage and shortage, held as a
 * string flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_difference_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_DIFF_RULE_ID))]
    [Table("inv_count_difference_rule")]
    public partial class inv_count_difference_rule
    {
        public string INVCOUNT_DIFF_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_OVERAGE_EARLIEST { get; set; }
        public string IS_OVERAGE_EXACT_MATCH { get; set; }
        public string IS_OVERAGE_LATELY { get; set; }
        public string IS_SHORTAGE_EARLIEST { get; set; }
        public string IS_SHORTAGE_LATELY { get; set; }
        /// <summary>
        /// Free text, and this type places no limit on which dimension names it holds.
        /// </summary>
        public string OVERAGE_LOT_MATCH_DIMENSION { get; set; }
        public string WH_ID { get; set; }
    }
}
