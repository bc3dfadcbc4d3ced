/*
 * One putaway rule line: where stock comes from and may go (locations, zone, area, floor, level,
 * passage and group), the strategy and lot template it names, and a long set of IS_ text flags,
 * most of them named for checks and mixing limits.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PutawayRuleDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string DOUBLE_EXTENSION_MODE { get; set; }
        public string FROM_LOC { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Every IS_ flag is a string, not a bool, so code reading the flags must compare text, and
        /// an unset flag is null rather than false.
        /// </summary>
        public string IS_CASE_CHECK { get; set; }
        public string IS_COUNT_CHECK { get; set; }
        public string IS_DIFFERENT_SKU_MIX_KEYLOT { get; set; }
        public string IS_EMPTY_LOC { get; set; }
        public string IS_FORBID_MIXLOT { get; set; }
        public string IS_FORBID_MIXSKU { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string IS_LOT_KINDS_CHECK { get; set; }
        public string IS_LPN_CHECK { get; set; }
        public string IS_LPN_TYPE_CHECK { get; set; }
        public string IS_MERGE_LOC { get; set; }
        public string IS_NULL_ZONE { get; set; }
        public string IS_PRIOR_LAST_PTLOC { get; set; }
        public string IS_QTY_CHECK { get; set; }
        public string IS_SAME_LOCGROUP { get; set; }
        public string IS_SAME_LOT { get; set; }
        public string IS_SAME_SKU { get; set; }
        public string IS_SAME_SKUCALSS { get; set; }
        public string IS_SAME_SKUGOUP { get; set; }
        public string IS_SIZE_CHECK { get; set; }
        public string IS_SKUCLASS_KINDS_CHECK { get; set; }
        public string IS_SKUGROUP_KINDS_CHECK { get; set; }
        public string IS_SKU_KINDS_CHECK { get; set; }
        public string IS_SPLIT_SUGGEST_LOC { get; set; }
        public string IS_VOLUME_CHECK { get; set; }
        public string IS_WEIGHT_CHECK { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOC_GROUP_MODE { get; set; }
        public string LOC_HANDLING_SC { get; set; }
        /// <summary>
        /// LOC_LEVEL is a nullable decimal, so null means no level was given, not level 0.
        /// </summary>
        public decimal? LOC_LEVEL { get; set; }
        public string LOC_PROPERTY { get; set; }
        public string LOC_USAGE_SC { get; set; }
        /// <summary>
        /// LOT_KINDS_QTY and SKU_KINDS_QTY are nullable, so a line can leave these counts unset
        /// even when the matching IS_LOT_KINDS_CHECK or IS_SKU_KINDS_CHECK flag is present.
        /// </summary>
        public decimal? LOT_KINDS_QTY { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string PACK_ID { get; set; }
        public string PASSAGE { get; set; }
        public string PASSAGE_STATUS { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        /// <summary>
        /// SEQ_NO and LINE_ID are non-nullable decimals that read 0 until set, so two unset lines
        /// carry the same SEQ_NO.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SKU_ABC { get; set; }
        public decimal? SKU_KINDS_QTY { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_PUTAWAY_MUTEX_ID { get; set; }
        public string TO_AREA_ID { get; set; }
        /// <summary>
        /// FROM_LOC, TO_LOC, TO_ZONE_ID and TO_AREA_ID are plain text ids; the type does not check
        /// them against any table.
        /// </summary>
        public string TO_LOC { get; set; }
        public string TO_ZONE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
