/*
 * Holds the invoice details attached to one receivable or payable record: billing party, company
 * name, and the FP_ title, tax, bank and remark fields, all as plain strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvoiceData
    {
        public string BILLING_PARTY { get; set; }
        public string COMPANY_NAME { get; set; }
        public string FP_OPENING_BANK_ACCOUNT_NUMBER { get; set; }
        public string FP_REMARK { get; set; }
        public string FP_TAX_ADDRESS { get; set; }
        public string FP_TAX_NO { get; set; }
        public string FP_TITLE { get; set; }
        public string RECEIVABLE_PAYABLE_ID { get; set; }
    }
}
