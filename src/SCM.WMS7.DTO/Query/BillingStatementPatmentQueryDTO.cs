using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The billing_statement_payment row as the UI edits and lists it (registered against billing_statement_payment with AddModelDto in RegisterOraModel).
    /// </summary>
    /// <summary>A row of billing_statement_payment: registered against billing_statement_payment (RegisterOraModel), the DTO of its rows.</summary>
    public class BillingStatementPatmentQueryDTO
    {
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public string GUID { get; set; }
        public string INVOICE_NO { get; set; }
        public decimal? PAYMENT_CHARGE { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
