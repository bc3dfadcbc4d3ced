/*
 * Maps the long_barcode_rule_detail table for EF Core, one object per row keyed by GUID alone.
 * LINE_ID and LONG_BARCODE_RULE_ID are ordinary columns here, not part of the key, so this model
 * does not require them to be unique.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table long_barcode_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("long_barcode_rule_detail")]
    public partial class long_barcode_rule_detail
    {
        public string ANALYSIS_TYPE { get; set; }
        public string BARCODE_TYPE { get; set; }
        public string CONTROL_FLAG { get; set; }
        /// <summary>
        /// EXECUTE_SEQ_NO is a non-nullable decimal like LINE_ID: an object saved without setting
        /// it stores 0.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string FIXED_CHARACTER { get; set; }
        public decimal? FIXED_LENGTH { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_MATCH_LOT { get; set; }
        public string IS_MATCH_OWNER { get; set; }
        public string IS_MATCH_SKU { get; set; }
        public string IS_MATCH_VENDOR { get; set; }
        public decimal LINE_ID { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public string MATCH_REGEX { get; set; }
        /// <summary>
        /// MAX_LENGTH and MIN_LENGTH, like FIXED_LENGTH, are nullable decimals, so null and 0
        /// remain distinct values in the row.
        /// </summary>
        public decimal? MAX_LENGTH { get; set; }
        public decimal? MIN_LENGTH { get; set; }
        public string SEPARATORS { get; set; }
    }
}
