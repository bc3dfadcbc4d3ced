using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The inv_hold_detail row as the UI edits and lists it (registered against inv_hold_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvHoldDetailQueryDTO
    {
        public string HOLD_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public decimal? LINE_ID { get; set; }
        public string UNHOLD_BY { get; set; }
        public DateTime? UNHOLD_DATE { get; set; }
        public decimal? UNHOLD_QTY { get; set; }
        public string UNHOLD_REASON_DESCR { get; set; }
        public string UNHOLD_REASON_SC { get; set; }
    }
}
