/*
 * Maps the tally_rule table for Entity Framework Core with TALLY_RULE_ID as the key.
 * TALLY_RULES_ID is a different column outside the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tally_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TALLY_RULE_ID))]
    [Table("tally_rule")]
    public partial class tally_rule
    {
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// A non-nullable int, so a rule saved without a group stores 0. PARENT_TALLY_RULES_ID next
        /// to it is a string.
        /// </summary>
        public int PARENT_TALLY_RULES_GROUP_ID { get; set; }
        public string PARENT_TALLY_RULES_ID { get; set; }
        public string TALLY_CLASS { get; set; }
        public string TALLY_RULES_ID { get; set; }
        public string TALLY_RULE_COMPUTING_STRATEGY { get; set; }
        public string TALLY_RULE_ID { get; set; }
    }
}
