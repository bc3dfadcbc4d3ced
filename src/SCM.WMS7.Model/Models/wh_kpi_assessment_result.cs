/*
 * Maps rows of the wh_kpi_assessment_result table to objects keyed by a GUID string. KPI_RULE_ID
 * is a plain column, so one rule can have many result rows. Its counts and score are non-nullable
 * decimals that default to 0, while ASSESSMENT_RESULT is nullable and can stay empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wh_kpi_assessment_result: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wh_kpi_assessment_result")]
    public partial class wh_kpi_assessment_result
    {
        public string ABNORMAL_ORDER_ID { get; set; }
        /// <summary>
        /// The qualified, unqualified and total counts are non-nullable decimals. A result created
        /// without them stores 0 for each.
        /// </summary>
        public decimal ASSESSMENTS_QUALIFIED_COUNT { get; set; }
        public decimal ASSESSMENTS_UNQUALIFIED_COUNT { get; set; }
        public string ASSESSMENT_DIMENSION { get; set; }
        public DateTime? ASSESSMENT_END_TIME { get; set; }
        /// <summary>
        /// This is nullable, unlike ASSESSMENT_SCORE, so a result not yet computed can remain NULL.
        /// </summary>
        public decimal? ASSESSMENT_RESULT { get; set; }
        public decimal ASSESSMENT_SCORE { get; set; }
        public DateTime? ASSESSMENT_START_TIME { get; set; }
        public string ASSESSMENT_WAY { get; set; }
        public string BUSINESS_TYPE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// This is a text flag, so a check on it compares strings.
        /// </summary>
        public string IS_QUALIFIED { get; set; }
        public string KPI_RULE_ID { get; set; }
        public string QUERY_CYCLE { get; set; }
        public string QUERY_TIME_FIELD { get; set; }
        public decimal TOTAL_ASSESSMENTS_COUNT { get; set; }
    }
}
