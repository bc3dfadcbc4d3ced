/*
 * Maps rows of the wh_kpi_rule_deduct_point table to objects keyed by a GUID string. KPI_RULE_ID
 * and LINE_ID are plain columns, so one rule can hold many deduction lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wh_kpi_rule_deduct_point: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wh_kpi_rule_deduct_point")]
    public partial class wh_kpi_rule_deduct_point
    {
        /// <summary>
        /// This is nullable, so a line may carry no deduction value at all.
        /// </summary>
        public decimal? DEDUCTION_VALUE { get; set; }
        public string GUID { get; set; }
        public string KPI_RULE_ID { get; set; }
        /// <summary>
        /// This is non-nullable and not part of the key, so duplicate line numbers are not blocked
        /// by this mapping.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
    }
}
