/*
 * Carries one inventory adjustment line for query and display: adjusted, available, difference and
 * on-hand quantities beside the lot, location, LPN and SKU keys, confirmation details, ten
 * free-form detail fields and fifteen lot attributes. It holds data only. Nothing in it computes
 * one quantity from another, so every value is whatever the code that fills it sets.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InventoryAdjQueryDTO
    {
        /// <summary>
        /// ADJ_QTY and AVAILABLE_QTY are nullable, so an unset value reads as null. DIFF_QTY,
        /// INV_QTY and ADJ_CONFIRM_QTY are plain decimals that read as 0 when never set, so a
        /// reader cannot tell an unset value from a true zero.
        /// </summary>
        public decimal? ADJ_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal DIFF_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string ADJ_CONFIRM_BY { get; set; }
        public System.DateTime? ADJ_CONFIRM_DATE { get; set; }
        public decimal ADJ_CONFIRM_QTY { get; set; }
        public string ADJ_DETAIL_REMARK { get; set; }
        public string ADJ_DETAIL_UDF1 { get; set; }
        public string ADJ_DETAIL_UDF10 { get; set; }
        public string ADJ_DETAIL_UDF2 { get; set; }
        public string ADJ_DETAIL_UDF3 { get; set; }
        public string ADJ_DETAIL_UDF4 { get; set; }
        public string ADJ_DETAIL_UDF5 { get; set; }
        public string ADJ_DETAIL_UDF6 { get; set; }
        public string ADJ_DETAIL_UDF7 { get; set; }
        public string ADJ_DETAIL_UDF8 { get; set; }
        public string ADJ_DETAIL_UDF9 { get; set; }
        public string ADJ_ID { get; set; }
        /// <summary>
        /// ADJ_STATUS_SC is an int and reads as 0 when not set.
        /// </summary>
        public int ADJ_STATUS_SC { get; set; }
        /// <summary>
        /// AVAELABEL_QTY is a separate property from AVAILABLE_QTY, and assigning one leaves the
        /// other untouched.
        /// </summary>
        public decimal? AVAELABEL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string DIFF_REASON { get; set; }
        public string EA_UOM_ID { get; set; }
        public System.DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string KEY_LOT { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public System.DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        /// <summary>
        /// ROW_VERSION is held as an opaque string that this class neither reads nor compares.
        /// </summary>
        public string ROW_VERSION { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public string WH_ID { get; set; }
    }
}
