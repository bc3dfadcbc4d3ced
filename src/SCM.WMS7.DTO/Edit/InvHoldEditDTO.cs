/*
 * Carries one stock hold as edited: where the held stock sits (WH_ID, OWNER_ID, SKU_ID, LOC, LOT,
 * KEY_LOT, LPN_ID, CASE_ID), the held and available quantities, who placed the hold and why, and,
 * in the same object, the unhold fields. Its hold columns share names and types with
 * InvHoldImportEditDTO's, from OWNER_ID and HOLD_QTY through HOLD_UDF1 to HOLD_UDF10.
 */
using SCM.WMS7.DTO.Enum;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvHoldEditDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CREATE_MODE { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string HOLD_BY { get; set; }
        public DateTime? HOLD_DATE { get; set; }
        public string HOLD_ID { get; set; }
        public string HOLD_IDENTITY { get; set; }
        /// <summary>
        /// Nullable, like every quantity here, so a hold with no quantity yet reads null rather
        /// than 0.
        /// </summary>
        public decimal? HOLD_QTY { get; set; }
        public string HOLD_REASON_DESCR { get; set; }
        public string HOLD_REASON_SC { get; set; }
        /// <summary>
        /// An int that cannot be null, so a new object reads 0 until a status is set.
        /// </summary>
        public int HOLD_STATUS_SC { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string UNHOLD_BY { get; set; }
        public DateTime? UNHOLD_DATE { get; set; }
        public decimal? UNHOLD_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public string WH_ID { get; set; }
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
    }
}
