/*
 * Maps the long_barcode_rule_analysis table for EF Core, one object per row keyed by the string
 * GUID, with every property read from and written to the column of the same name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table long_barcode_rule_analysis: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("long_barcode_rule_analysis")]
    public partial class long_barcode_rule_analysis
    {
        public string DATETIME_FORMAT { get; set; }
        public decimal? DECIMAL_DIGITS { get; set; }
        public string GUID { get; set; }
        public decimal? LAST_INDEX { get; set; }
        /// <summary>
        /// LINE_ID is a non-nullable decimal, so it is 0 on a new object until set, while
        /// RULE_LINE_ID, START_INDEX, LAST_INDEX and DECIMAL_DIGITS may stay null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public decimal? RULE_LINE_ID { get; set; }
        public decimal? START_INDEX { get; set; }
        public string FIELD { get; set; }
    }
}
