/*
 * One detail line of an allocation rule: it sets location filters by area, zone, ABC, category,
 * handling and usage, LPN and package-level conditions, mixing and whole-package flags, a strategy
 * id and an execution order. Flags such as IS_ACTIVE and IS_MIXLOT are strings rather than bools,
 * so their values are text.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AllocateRuleDetailEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string ALLOCATE_SKU_COUNT_OPERATOR { get; set; }
        public string IS_WHOLE_PACKAGE { get; set; }
        /// <summary>
        /// Non-nullable decimal: an unset line reads 0, never null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// OrderFilter and SkuFilter are free-form strings; this class neither parses nor checks
        /// them.
        /// </summary>
        public string OrderFilter { get; set; }
        public string SURPLUS_ALLOCATE_SETTING { get; set; }
        public string SkuFilter { get; set; }
        /// <summary>
        /// Nullable, unlike LINE_ID, EXECUTE_SEQ_NO and ALLOCATE_DIFF_QTY, so a missing ratio stays
        /// null and can be told apart from 0.
        /// </summary>
        public decimal? WHOLE_LPN_ALLOCATE_RATIO { get; set; }
        /// <summary>
        /// Non-nullable, so an unset execution sequence number reads 0, the same as an explicit 0.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ALLOCATE_CASE_LOC { get; set; }
        public string IS_ALLOCATE_PC_LOC { get; set; }
        public string IS_ALLOCATE_PIECE_LOC { get; set; }
        public string IS_ALLOCATE_STRATEGY_FIRST { get; set; }
        public string IS_IGNORE_LOT { get; set; }
        public string ALLOCATE_CHECK_STRATEGY { get; set; }
        /// <summary>
        /// Also non-nullable: a missing difference quantity becomes 0 and cannot be told apart from
        /// a real zero.
        /// </summary>
        public decimal ALLOCATE_DIFF_QTY { get; set; }
        public decimal? ALLOCATE_SKU_COUNT_QTY { get; set; }
        public string ALLOCATE_SKU_COUNT_TYPE { get; set; }
        public string ALLOCATE_STRATEGY_ID { get; set; }
        public string AREA_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FORCED_MATCHING { get; set; }
        public string INBOUND_RECEIPT_STATUS_SC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_MIXLOT { get; set; }
        public string IS_MIXSKU { get; set; }
        public string IS_REPLENISHMENT { get; set; }
        public string IS_SPLIT_DETAIL_BY_CASE { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLAG { get; set; }
        public string LOC_GROUP_MODE { get; set; }
        public string LOC_HANDLING_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_INV_STATUS { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string ORDER_INV_DIFF_SC { get; set; }
        public string PACKAGE_LEVEL_SC { get; set; }
        public string PASSAGE { get; set; }
        public string PASSAGE_STATUS { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
