/*
 * One line of a receivable statement, tying a receivable to a statement by LINE_ID with its
 * amounts.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingRecStatementDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string RECEIVABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
        /// <summary>
        /// Every amount here is non-nullable and reads 0 when unsent, unlike the payable statement
        /// line's nullable actual payment.
        /// </summary>
        public decimal ACTUAL_RECEIPT_AMOUNT { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        public decimal ORIGINAL_AMOUNT { get; set; }
        public string O_BRSD_UDF1 { get; set; }
        public decimal RECEIVABLE_AMOUNT { get; set; }
        public decimal TAX_AMOUNT { get; set; }
    }
}
