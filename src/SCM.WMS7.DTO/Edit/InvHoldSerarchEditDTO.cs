using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The inv_hold row as the UI edits and lists it (registered against inv_hold with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvHoldSerarchEditDTO
    {
        public string CASE_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string HOLD_ID { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string HOLD_REASON_SC { get; set; }
        public int HOLD_STATUS_SC { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UNHOLD_BY { get; set; }
        public DateTime? UNHOLD_DATE { get; set; }
        public decimal? UNHOLD_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
