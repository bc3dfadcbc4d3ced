/*
 * Carries the unhold side of one hold line: who did the unhold, when, how much and why, keyed by
 * HOLD_ID and LINE_ID.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvHoldDetailEditDTO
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
