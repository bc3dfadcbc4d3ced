/*
 * Maps rows of the wh_kpi_rule_time_effectiveness table to objects keyed by a GUID string. A rule
 * can hold many lines through the plain KPI_RULE_ID column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wh_kpi_rule_time_effectiveness: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wh_kpi_rule_time_effectiveness")]
    public partial class wh_kpi_rule_time_effectiveness
    {
        public string BENCHMARK_TYPE { get; set; }
        /// <summary>
        /// This is a non-nullable int, so a line created without a benchmark saves 0.
        /// </summary>
        public int BENCHMARK_VALUE { get; set; }
        public string CALCULATION_END_FIELD { get; set; }
        public string CALCULATION_START_FIELD { get; set; }
        public string GUID { get; set; }
        public string KPI_RULE_ID { get; set; }
        /// <summary>
        /// This is non-nullable but not part of the key, so two lines of one rule may share a
        /// number.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
    }
}
