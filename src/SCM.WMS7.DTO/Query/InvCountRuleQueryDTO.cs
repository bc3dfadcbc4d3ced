/*
 * Describes a count rule per warehouse with its mode, pack level, task generation dimension and
 * capacity, and close prompt. It holds string flags for holding inventory, recounting, single
 * counts, adding up quantities, updating inventory, overage handling and free locations. Further
 * flags cover generating inbound, outbound or device tasks.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvCountRuleQueryDTO
    {
        public string INVCOUNT_DIFF_CLOSE_PROMPT { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string INV_COUNT_MODE_SC { get; set; }
        public string INV_COUNT_PACK_LEVEL { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ADDUP_COUNT_QTY { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_FREE_LOC { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_GEN_INBOUND { get; set; }
        public string IS_GEN_OUTBOUND { get; set; }
        public string IS_INV_HOLD { get; set; }
        public string IS_REC_COUNT { get; set; }
        public string IS_SINGLE_COUNT { get; set; }
        public string IS_UPDATE_INVENTORY { get; set; }
        public string IS_WITHOUT_OVERAGE { get; set; }
        public string IS_WITHOUT_OVERAGE_NO_INV { get; set; }
        public string LIEF_CYCLE_NO_COUNTED { get; set; }
        /// <summary>
        /// ROW_VERSION is a string, so comparisons on it are by text.
        /// </summary>
        public string ROW_VERSION { get; set; }
        /// <summary>
        /// TASK_DIMENSION_CAPACITY is the only numeric field in this class, and it may be null.
        /// </summary>
        public decimal? TASK_DIMENSION_CAPACITY { get; set; }
        public string TASK_GENERATION_DIMENSION { get; set; }
        /// <summary>
        /// UNHOLD_TIME is a string rather than a date or number.
        /// </summary>
        public string UNHOLD_TIME { get; set; }
        public string WH_ID { get; set; }
    }
}
