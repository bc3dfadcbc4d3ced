/*
 * Maps one analysis run to an EF Core entity keyed by ABC_ANALYSIS_ID, holding its rule, its
 * period, who ran it, a status and the run totals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abc_analysis: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABC_ANALYSIS_ID))]
    [Table("abc_analysis")]
    public partial class abc_analysis
    {
        public DateTime? ABC_ANALYSIS_END_DATE { get; set; }
        public string ABC_ANALYSIS_ID { get; set; }
        public DateTime? ABC_ANALYSIS_START_DATE { get; set; }
        public string ABC_RULE_ID { get; set; }
        public string ANALYSIS_BY { get; set; }
        /// <summary>
        /// STATUS is a required int, so a new row reads as status 0 until it is set.
        /// </summary>
        public int STATUS { get; set; }
        public int? TOTAL_IK { get; set; }
        public int? TOTAL_PICK_FREQUENCY { get; set; }
        public int? TOTAL_REP_FREQUENCY { get; set; }
        /// <summary>
        /// All four totals are nullable; only the shipped quantity is a decimal, and the other
        /// three are ints.
        /// </summary>
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
    }
}
