namespace SCM.WMS7.DTO.Api
{
    /// <summary>A statement paid in a payment (tt_teldefen_statement_payment_line), as listed.</summary>
    public class StatementPaymentLineDTO
    {
        public decimal LINE_ID { get; set; }
        public decimal PAY_AMOUNT { get; set; }
        public string PAY_DEAL_NO { get; set; }
        public string PAY_SCALE { get; set; }
        public string REMARK { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
