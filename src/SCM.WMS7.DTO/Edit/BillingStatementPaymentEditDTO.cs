/*
 * A payment against a statement: statement, amount, billed object, invoice number and a GUID;
 * PAYMENT_CHARGE is null when no amount was given.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingStatementPaymentEditDTO
    {
        public string STATEMENT_ID { get; set; }
        public decimal? PAYMENT_CHARGE { get; set; }
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public string GUID { get; set; }
        public string INVOICE_NO { get; set; }
    }
}
