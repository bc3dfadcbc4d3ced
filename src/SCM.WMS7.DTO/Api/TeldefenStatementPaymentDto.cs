/*
 * Holds who created a payment and when, its business unit, channel, deal and order numbers, the
 * paid and refunded amounts, and a status. PAY_STATUS is a non-nullable decimal, so an unset
 * status reads as 0, and both amounts also default to 0.
 */
using System;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A statement payment (tt_teldefen_statement_payment), as listed.</summary>
    public class TeldefenStatementPaymentDto
    {
        public string BU_ID { get; set; }
        public string BU_NAME { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DOMAIN_NAME { get; set; }
        public decimal PAY_AMOUNT { get; set; }
        public string PAY_CHANNEL { get; set; }
        public string PAY_DEAL_NO { get; set; }
        public string PAY_ORDER_NO { get; set; }
        public decimal PAY_STATUS { get; set; }
        public decimal REFUND_AMOUNT { get; set; }
        public string STATEMENT_ID { get; set; }
        public string UDF1 { get; set; }
    }
}
