/*
 * Holds a receivable statement header with billing object, invoice, payment mode, receipted and
 * unreceipted amounts, totals, status and four O_BRS user fields.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingRecStatementQueryDTO
    {
        /// <summary>
        /// ACTUAL_RECEIPT_AMOUNT, RECEIPTED_AMOUNT and UNRECEIPTED_AMOUNT are nullable;
        /// CONTRACT_AMOUNT, RECEIVABLE_AMOUNT and the totals are not, and they read 0 when unset.
        /// </summary>
        public decimal? ACTUAL_RECEIPT_AMOUNT { get; set; }
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        public string CONTRACT_TYPE { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string INVOICE_NO { get; set; }
        public string O_BRS_UDF1 { get; set; }
        public string O_BRS_UDF2 { get; set; }
        public string O_BRS_UDF3 { get; set; }
        public string O_BRS_UDF6 { get; set; }
        public string PAYMENT_MODE { get; set; }
        public decimal? RECEIPTED_AMOUNT { get; set; }
        public decimal RECEIVABLE_AMOUNT { get; set; }
        public string RECEIVABLE_STATUS { get; set; }
        public string STATEMENT_BY { get; set; }
        public DateTime? STATEMENT_DATE { get; set; }
        public string STATEMENT_ID { get; set; }
        /// <summary>
        /// STATEMENT_STATUS is a non-nullable int annotated with ConvertValue, using
        /// IConvertSysCode and the BillingRecStatementStatus key.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "BillingRecStatementStatus")]
        public int STATEMENT_STATUS { get; set; }
        public decimal TOTAL_ORIGINAL_AMOUNT { get; set; }
        public decimal TOTAL_TAX_AMOUNT { get; set; }
        public decimal? UNRECEIPTED_AMOUNT { get; set; }
        public string RECEIVABLE_ID { get; set; }
    }
}
