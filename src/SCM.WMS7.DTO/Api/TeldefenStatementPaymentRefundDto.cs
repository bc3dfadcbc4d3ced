/*
 * Links a refund to its statement and pay order number, with the refund deal number, amount,
 * status, creator and time, and its own row ID. REFUND_STATUS is a decimal that defaults to 0.
 */
using System;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A statement payment refund (tt_teldefen_statement_refund), as listed.</summary>
    public class TeldefenStatementPaymentRefundDto
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string PAY_ORDER_NO { get; set; }
        public decimal REFUND_AMOUNT { get; set; }
        public string REFUND_DEAL_NO { get; set; }
        public decimal REFUND_STATUS { get; set; }
        public string STATEMENT_ID { get; set; }
        public string TT_TELDEFEN_STATEMENT_REFUND_ID { get; set; }
    }
}
