/*
 * Holds a shipping plan's pallet and case counts, order source, type and status, owner, external
 * id, remark and totals as plain properties without logic.
 */
using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The shipping_pallet_plan row as the UI edits and lists it (registered against shipping_pallet_plan with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingPalletPlanEditDTO
    {
        /// <summary>
        /// The pallet and case counts and ORDER_STATUS_SC are non-nullable and read 0 when unset.
        /// The three totals at the end are nullable and read null, so only the totals can show that
        /// a value is missing.
        /// </summary>
        public decimal ACTUAL_GROUP_PALLET_QTY { get; set; }
        public string GUID { get; set; }
        public decimal MIXED_PALLET_QTY { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public decimal ORIGINAL_WHOLE_PALLET_QTY { get; set; }
        public decimal ORIGINAL_ZERO_CASE_QTY { get; set; }
        public decimal ORIGINAL_ZERO_PALLET_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PACKAGE_CASE_QTY { get; set; }
        public string SHIPPING_PALLET_PLAN_REMARK { get; set; }
        public string SHIPPING_PLAN_EXTERNAL_ID { get; set; }
        public string SHIPPING_PLAN_ID { get; set; }
        public decimal SPECIAL_PALLET_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
    }
}
