/*
 * Maps barcode_rule_detail rows keyed by BARCODE_RULE_ID with LINE_ID. Each row is one line of a
 * barcode rule, holding a type, a fixed part, length limits and a call name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table barcode_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BARCODE_RULE_ID), nameof(LINE_ID))]
    [Table("barcode_rule_detail")]
    public partial class barcode_rule_detail
    {
        public string API_ADDRESS { get; set; }
        public string BARCODE_FIELD { get; set; }
        public string BARCODE_RULE_ID { get; set; }
        public string BARCODE_TYPE { get; set; }
        public string BUSINESS_TYPE_SC { get; set; }
        public string FIXED_CHAR { get; set; }
        /// <summary>
        /// FIXED_LENGTH, MAX_LENGTH and MIN_LENGTH are non-nullable ints that read 0 when unset.
        /// Nothing here checks that MIN_LENGTH is at most MAX_LENGTH.
        /// </summary>
        public int FIXED_LENGTH { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MATCH_CUSTOMER_ID { get; set; }
        /// <summary>
        /// Key part. Lines of one rule need distinct values.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public int MAX_LENGTH { get; set; }
        public int MIN_LENGTH { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string RULE_CALL_NAME { get; set; }
    }
}
