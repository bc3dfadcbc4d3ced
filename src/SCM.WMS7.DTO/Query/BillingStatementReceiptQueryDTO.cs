/*
 * Holds one receipt against a statement and receivable: billing object, invoice, payment deal
 * number and status, charge type, a user field and a nullable RECEIPT_CHARGE.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingStatementReceiptQueryDTO
    {
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public string BSR_UDF2 { get; set; }
        public string GUID { get; set; }
        public string INVOICE_NO { get; set; }
        public string PAYMENT_DEAL_NO { get; set; }
        public string PAYMENT_STATUS { get; set; }
        public decimal? RECEIPT_CHARGE { get; set; }
        public string STATEMENT_ID { get; set; }
        public string CHARGE_TYPE_PSC { get; set; }
        public string RECEIVABLE_ID { get; set; }
    }
}
