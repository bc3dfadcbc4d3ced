namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayLocRule
    {
        IS_EMPTY_LOC,
        IS_MERGE_LOC,
        IS_FORBID_MIXSKU,
        IS_FORBID_MIXLOT,
        IS_SAME_SKU,
        IS_SAME_LOT,
        IS_SAME_SKUCALSS,
        IS_SAME_SKUGOUP,
        IS_SKU_KINDS_CHECK,
        IS_LOT_KINDS_CHECK,
        IS_SKUCLASS_KINDS_CHECK,
        IS_SKUGROUP_KINDS_CHECK,
        SKU_KINDS_QTY,
        LOT_KINDS_QTY,
        IS_LPN_TYPE_CHECK,
        IS_LPN_CHECK,
        IS_CASE_CHECK,
        IS_QTY_CHECK,
        IS_SIZE_CHECK,
        IS_VOLUME_CHECK,
        IS_WEIGHT_CHECK,
        IS_NULL_ZONE,
    }
}
