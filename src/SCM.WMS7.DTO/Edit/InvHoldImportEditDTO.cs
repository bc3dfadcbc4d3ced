/*
 * The first fifteen properties are the hold's own values and match InvHoldEditDTO in name and
 * type; the rest describe the stock row. INV_QTY and PICKED_QTY are non-nullable decimals, so they
 * read 0 when a row leaves them out, while every other quantity and date is nullable and reads
 * null. Of the lot attributes only LOT_ATTR01 and LOT_ATTR14 appear.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>An import line of stock holds: BaseInfoService.ImportInvHold turns each of its members into a condition on vinventory_std (CommonMethod.GetInvHoldSearchParaByModel) to find the stock to hold, so it carries that view's columns beside the hold's.</summary>
    public class InvHoldImportEditDTO
    {
        public string OWNER_ID { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string HOLD_REASON_SC { get; set; }
        public string HOLD_REASON_DESCR { get; set; }
        public string HOLD_REMARK { get; set; }
        public string HOLD_UDF1 { get; set; }
        public string HOLD_UDF2 { get; set; }
        public string HOLD_UDF3 { get; set; }
        public string HOLD_UDF4 { get; set; }
        public string HOLD_UDF5 { get; set; }
        public string HOLD_UDF6 { get; set; }
        public string HOLD_UDF7 { get; set; }
        public string HOLD_UDF8 { get; set; }
        public string HOLD_UDF9 { get; set; }
        public string HOLD_UDF10 { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? IMPENDING_DAYS { get; set; }
        /// <summary>
        /// Non-nullable, so a row without it carries 0, not null.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public string IS_MAINTENANCE { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// Also non-nullable, so 0 when unset.
        /// </summary>
        public decimal PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string ZONE_ID { get; set; }
    }
}
