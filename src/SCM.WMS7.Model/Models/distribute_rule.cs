/*
 * Maps one row of distribute_rule for Entity Framework Core, keyed on DISTRIBUTE_RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table distribute_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DISTRIBUTE_RULE_ID))]
    [Table("distribute_rule")]
    public partial class distribute_rule
    {
        public string CREATED_BY { get; set; }
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string DISTRIBUTE_STRATEGY { get; set; }
        /// <summary>
        /// IS_ACTIVE and IS_DEFAULT are strings, not booleans, so filters on them compare text
        /// values.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
