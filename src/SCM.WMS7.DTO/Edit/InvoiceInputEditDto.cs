/*
 * Holds invoice entry fields. INVOICE_MONEY and INVOICE_TAX are text while INVOICE_RATE is a
 * nullable decimal, so any arithmetic between them needs parsing first; payee and bank details are
 * plain strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvoiceInputEditDto
    {
        public string BANKNAME { get; set; }
        public string INVOICE_MONEY { get; set; }
        public string INVOICE_NO { get; set; }
        public decimal? INVOICE_RATE { get; set; }
        public string INVOICE_TAX { get; set; }
        public string INVOICE_TITLE { get; set; }
        public string InvoiceRemarks { get; set; }
        public string PAYEE { get; set; }
        public string PAYEE_ACCOUNT { get; set; }
        public string PAYEE_BANK_CODE { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
