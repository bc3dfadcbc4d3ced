/*
 * Maps the abc_rule_detail table for Entity Framework Core. A row is identified only by
 * ABC_RULE_ID and LINE_ID together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abc_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABC_RULE_ID), nameof(LINE_ID))]
    [Table("abc_rule_detail")]
    public partial class abc_rule_detail
    {
        /// <summary>
        /// Nullable, so a row with no value in this column loads as null rather than zero.
        /// </summary>
        public decimal? ABC_ACCUMULATIVE_TOTAL_PERCENT { get; set; }
        public decimal ABC_LEVEL { get; set; }
        public string ABC_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
