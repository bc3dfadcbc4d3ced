/*
 * Maps rows of serial_rule to objects through Entity Framework Core, keyed by the string
 * SERIAL_RULE_ID that callers must supply. serial_rule_detail keeps columns of the same names and
 * types for each line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SERIAL_RULE_ID))]
    [Table("serial_rule")]
    public partial class serial_rule
    {
        /// <summary>
        /// BEGIN_INDEX and END_INDEX are non-nullable decimals: they default to 0 on a new object,
        /// and a NULL in either column fails on read.
        /// </summary>
        public decimal BEGIN_INDEX { get; set; }
        public decimal END_INDEX { get; set; }
        public string FIXED_CHARACTER { get; set; }
        public string INVALID_CHARACTER { get; set; }
        public string IS_CHECK { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_FIXED_CHARACTER_CHECK { get; set; }
        public string IS_MUST_PARSED { get; set; }
        public string SERIAL_BUSINESS { get; set; }
        /// <summary>
        /// SERIAL_LENGTH is text, so any numeric use needs a parse by the caller.
        /// </summary>
        public string SERIAL_LENGTH { get; set; }
        public string SERIAL_PREFIX { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public string SERIAL_RULE_NAME { get; set; }
        public string SERIAL_SUFFIX { get; set; }
        public string WH_ID { get; set; }
    }
}
