/*
 * Maps the tally_rule_detail table for Entity Framework Core with GUID as the key. TALLY_RULES_ID,
 * LINE_ID and GROUP_NUMBER are ordinary columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tally_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tally_rule_detail")]
    public partial class tally_rule_detail
    {
        public string CLASSIFICATION_TYPE { get; set; }
        /// <summary>
        /// A non-nullable int, so it is 0 when unset.
        /// </summary>
        public int GROUP_NUMBER { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string RULE_ID { get; set; }
        /// <summary>
        /// Shares its name with the non-key TALLY_RULES_ID column of tally_rule, not with that
        /// table's TALLY_RULE_ID key.
        /// </summary>
        public string TALLY_RULES_ID { get; set; }
        public string TYPE_VALUE { get; set; }
    }
}
