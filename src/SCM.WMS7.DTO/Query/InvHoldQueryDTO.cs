/*
 * Holds one inventory hold record as plain properties: what is held (owner, SKU, lot, location,
 * pallet, case), how much, and who placed and lifted the hold and when.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class InvHoldQueryDTO
    {
        public DateTime? HOLD_DATE { get; set; }
        /// <summary>
        /// HOLD_DAYS and HOLD_STATUS_SC are non-nullable ints, so an unset value reads 0, unlike
        /// the nullable quantity and date fields.
        /// </summary>
        public int HOLD_DAYS { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CREATE_MODE { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string HOLD_BY { get; set; }
        public string HOLD_ID { get; set; }
        public string HOLD_IDENTITY { get; set; }
        public string HOLD_REASON_DESCR { get; set; }
        public string HOLD_REASON_SC { get; set; }
        public int HOLD_STATUS_SC { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UNHOLD_BY { get; set; }
        /// <summary>
        /// UNHOLD_DATE and UNHOLD_QTY are nullable, so a record can leave them null.
        /// </summary>
        public DateTime? UNHOLD_DATE { get; set; }
        public decimal? UNHOLD_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
