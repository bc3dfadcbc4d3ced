namespace SCM.WMS7.DTO.Edit
{
    public class BillingStatementPaymentEditDTO
    {
        public string STATEMENT_ID { get; set; }
        public decimal? PAYMENT_CHARGE { get; set; }
    }
}
