namespace SCM.WMS7.DTO.Api
{
    /// <summary>One statement refunded in a refund request (a tt_teldefen_statement_refund_line); STATEMENT_OLD is the payment's PAY_DEAL_NO.</summary>
    public class YnjBrinetoSaveStatementRefundInfo
    {
        public string STATEMENT_ID { get; set; }
        public string STATEMENT_OLD { get; set; }
        public string APPLY_REFUND_SCALE { get; set; }
        public decimal APPLY_REFUND_AMOUNT { get; set; }
        public string REMARK { get; set; }
        public string REFUND_REASON { get; set; }
    }
}
