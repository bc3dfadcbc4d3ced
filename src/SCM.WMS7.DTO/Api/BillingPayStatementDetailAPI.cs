/*
 * Links one statement id to one payable id.
 */
namespace SCM.WMS7.DTO.Api
{
    public class BillingPayStatementDetailAPI
    {
        public string STATEMENT_ID { get; set; }
        public string PAYABLE_ID { get; set; }
    }
}
