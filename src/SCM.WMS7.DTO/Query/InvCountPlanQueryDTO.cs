/*
 * Describes one count plan. It holds the name, type, rule, owner and order constraint, cycle
 * strategy and period setting, and the effective and expiry dates. It also holds location sort
 * field and type, planned and executed run counts, days allowed, status and last update.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_inv_count_plan row as the UI edits and lists it (registered against v_inv_count_plan with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvCountPlanQueryDTO
    {
        /// <summary>
        /// ALREADY_EXEC_COUNT and PLAN_EXEC_COUNT are nullable ints, so either may be absent.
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
        public string LOC_SORT_FIELD { get; set; }
        public string LOC_SORT_TYPE { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PERIOD_SETTING_ID { get; set; }
        public int? PLAN_EXEC_COUNT { get; set; }
        /// <summary>
        /// STATUS is a non-nullable int, so it is 0 on a new instance.
        /// </summary>
        public int STATUS { get; set; }
        public int? TIME_REQUIREMENT_DAYS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
