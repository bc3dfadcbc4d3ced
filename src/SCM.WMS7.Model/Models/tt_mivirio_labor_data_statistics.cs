/*
 * Maps tt_mivirio_labor_data_statistics rows for EF Core; unlike the other classes here, it
 * carries no PrimaryKey or Keyless attribute. Each row records one work order's job hours with an
 * optional headcount, totals, dates and shift details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_mivirio_labor_data_statistics: the columns the service layer reads and writes.</summary>
    [Table("tt_mivirio_labor_data_statistics")]
    public partial class tt_mivirio_labor_data_statistics
    {
        public string ASSIGNMENT_CONTENT { get; set; }
        public string ASSIGNMENT_GROUP { get; set; }
        public string ASSIGNMENT_LOCATION { get; set; }
        public string ASSIGNMENT_MACHINE { get; set; }
        public string ASSIGNMENT_TEAM { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public DateTime? FINISH_DATE { get; set; }
        /// <summary>
        /// JOB_HOURS is the only required number here: an unset value is written as 0, and a NULL
        /// fails materialization.
        /// </summary>
        public decimal JOB_HOURS { get; set; }
        public string LABOR_COMPANY { get; set; }
        public string OPERATION_METHOD { get; set; }
        /// <summary>
        /// Nullable, so a row may give hours without a headcount.
        /// </summary>
        public decimal? OPERATION_PEOPLES { get; set; }
        public string ORDER_ID { get; set; }
        public string REMARK { get; set; }
        public string SHIFT_MAN { get; set; }
        public string SHIFT_TYPE { get; set; }
        public string SKU_NAME { get; set; }
        public DateTime? START_DATE { get; set; }
        public decimal? TOTAL_QTY { get; set; }
        public decimal? TOTAL_WEIGHT { get; set; }
        public string WORK_ORDER_NO { get; set; }
    }
}
