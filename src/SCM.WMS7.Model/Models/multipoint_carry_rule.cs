/*
 * Maps the multipoint_carry_rule table for Entity Framework Core as string columns, with
 * CARRY_RULE_ID as the sole key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table multipoint_carry_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARRY_RULE_ID))]
    [Table("multipoint_carry_rule")]
    public partial class multipoint_carry_rule
    {
        public string CARRY_RULE_ID { get; set; }
        public string CARRY_RULE_NAME { get; set; }
        /// <summary>
        /// Stored as a string, not a time type, so any conversion happens outside this class.
        /// </summary>
        public string GENERATE_TIME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
