/*
 * One line of a payable statement, linking a payable to a statement by LINE_ID with its amounts.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayStatementDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string PAYABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
        /// <summary>
        /// Only the actual payment amount is nullable; the other amounts read 0 when not supplied.
        /// </summary>
        public decimal? ACTUAL_PAYMENT_AMOUNT { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        public decimal ORIGINAL_AMOUNT { get; set; }
        public string O_BPSD_UDF1 { get; set; }
        public decimal PAYABLE_AMOUNT { get; set; }
        public decimal TAX_AMOUNT { get; set; }
    }
}
