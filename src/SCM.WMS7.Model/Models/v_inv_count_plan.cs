/*
 * Reads rows of the v_inv_count_plan view as keyless, untracked objects. Each row describes a
 * count plan with its rule, cycle and period settings, validity dates, location sort settings and
 * execution counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_count_plan: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_count_plan")]
    public partial class v_inv_count_plan
    {
        /// <summary>
        /// Nullable, like PLAN_EXEC_COUNT, so comparing the two must handle a missing value on
        /// either side.
        /// </summary>
        public int? ALREADY_EXEC_COUNT { get; set; }
        public string CYCLE_STRATEGY { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
        public string INV_COUNT_PLAN_ID { get; set; }
        public string INV_COUNT_PLAN_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Sort field and direction are plain strings; the shown code does not check them against
        /// any fixed set of values.
        /// </summary>
        public string LOC_SORT_FIELD { get; set; }
        public string LOC_SORT_TYPE { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PERIOD_SETTING_ID { get; set; }
        public int? PLAN_EXEC_COUNT { get; set; }
        /// <summary>
        /// A non-nullable int, unlike the string IS_ACTIVE flag, so the two are checked in
        /// different ways.
        /// </summary>
        public int STATUS { get; set; }
        public int? TIME_REQUIREMENT_DAYS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
