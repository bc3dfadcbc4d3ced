/*
 * Maps rows of serial_rule_detail to objects through Entity Framework Core. The key is the pair
 * SERIAL_RULE_ID plus LINE_ID, and EF generates neither part, so both are set before adding. Two
 * tracked objects with, say, the same rule id and LINE_ID 1 make the context throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SERIAL_RULE_ID), nameof(LINE_ID))]
    [Table("serial_rule_detail")]
    public partial class serial_rule_detail
    {
        public string AFTER_FIXED_CHARACTER { get; set; }
        public string API_ADDRESS { get; set; }
        public string BARCODE_TYPE { get; set; }
        public string BEFORE_FIXED_CHARACTER { get; set; }
        /// <summary>
        /// BEGIN_INDEX and END_INDEX are required decimals, while BEGIN_PARSED_INDEX and
        /// END_PARSED_INDEX are nullable ints that stay null until set.
        /// </summary>
        public decimal BEGIN_INDEX { get; set; }
        public int? BEGIN_PARSED_INDEX { get; set; }
        public decimal END_INDEX { get; set; }
        public int? END_PARSED_INDEX { get; set; }
        public string FIXED_CHARACTER { get; set; }
        public string INVALID_CHARACTER { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_CHECK { get; set; }
        public string IS_FIXED_CHARACTER_CHECK { get; set; }
        public string IS_MUST_PARSED { get; set; }
        public string IS_PARSED { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// PARSED_COUNT is held as text, not as a number.
        /// </summary>
        public string PARSED_COUNT { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public string SEPARATORS { get; set; }
        public string SERIAL_LENGTH { get; set; }
        public string SERIAL_PREFIX { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public string SERIAL_SUFFIX { get; set; }
    }
}
