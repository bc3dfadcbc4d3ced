/*
 * Stores a count's filter conditions in inv_count_constraint_detail, one row per INVCOUNT_ID and
 * LINE_ID pair, each naming a table, field, operator and value as text, together with LOGIC and
 * FILTER_GROUP strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_constraint_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_ID), nameof(LINE_ID))]
    [Table("inv_count_constraint_detail")]
    public partial class inv_count_constraint_detail
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_GROUP { get; set; }
        public string FILTER_TABLE { get; set; }
        /// <summary>
        /// Held as a string whatever the type of the filtered field.
        /// </summary>
        public string FILTER_VALUE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string WH_ID { get; set; }
    }
}
