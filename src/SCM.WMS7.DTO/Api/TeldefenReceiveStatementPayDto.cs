namespace SCM.WMS7.DTO.Api
{
    /// <summary>One statement paid in a payment (a tt_teldefen_statement_payment_line).</summary>
    public class TeldefenReceiveStatementPayDto
    {
        public string STATEMENT_ID { get; set; }
        public string PAY_SCALE { get; set; }
        public decimal PAY_AMOUNT { get; set; }
        public string REMARK { get; set; }
    }
}
