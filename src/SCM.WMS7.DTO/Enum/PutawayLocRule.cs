/*
 * Twenty-two rule keys held as const strings, each value equal to its member name and compiled
 * into callers as a literal.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The putaway location rule switches, by their column names.</summary>
    public static class PutawayLocRule
    {
        /// <summary>
        /// Each key is matched as exact text, because string == is ordinal and case-sensitive, so
        /// IS_EMPTY_LOC and IS_MERGE_LOC never stand in for each other.
        /// </summary>
        public const string IS_EMPTY_LOC = "IS_EMPTY_LOC";
        public const string IS_MERGE_LOC = "IS_MERGE_LOC";
        public const string IS_FORBID_MIXSKU = "IS_FORBID_MIXSKU";
        public const string IS_FORBID_MIXLOT = "IS_FORBID_MIXLOT";
        public const string IS_SAME_SKU = "IS_SAME_SKU";
        public const string IS_SAME_LOT = "IS_SAME_LOT";
        public const string IS_SAME_SKUCALSS = "IS_SAME_SKUCALSS";
        public const string IS_SAME_SKUGOUP = "IS_SAME_SKUGOUP";
        public const string IS_SKU_KINDS_CHECK = "IS_SKU_KINDS_CHECK";
        public const string IS_LOT_KINDS_CHECK = "IS_LOT_KINDS_CHECK";
        public const string IS_SKUCLASS_KINDS_CHECK = "IS_SKUCLASS_KINDS_CHECK";
        public const string IS_SKUGROUP_KINDS_CHECK = "IS_SKUGROUP_KINDS_CHECK";
        /// <summary>
        /// SKU_KINDS_QTY and LOT_KINDS_QTY break the IS_ pattern of the other keys and sit beside
        /// IS_SKU_KINDS_CHECK and IS_LOT_KINDS_CHECK by name; a test for the IS_ prefix skips both.
        /// </summary>
        public const string SKU_KINDS_QTY = "SKU_KINDS_QTY";
        public const string LOT_KINDS_QTY = "LOT_KINDS_QTY";
        public const string IS_LPN_TYPE_CHECK = "IS_LPN_TYPE_CHECK";
        public const string IS_LPN_CHECK = "IS_LPN_CHECK";
        public const string IS_CASE_CHECK = "IS_CASE_CHECK";
        public const string IS_QTY_CHECK = "IS_QTY_CHECK";
        public const string IS_SIZE_CHECK = "IS_SIZE_CHECK";
        public const string IS_VOLUME_CHECK = "IS_VOLUME_CHECK";
        public const string IS_WEIGHT_CHECK = "IS_WEIGHT_CHECK";
        public const string IS_NULL_ZONE = "IS_NULL_ZONE";
    }
}
