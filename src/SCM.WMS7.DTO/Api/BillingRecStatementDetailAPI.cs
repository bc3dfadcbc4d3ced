/*
 * Links one statement id to one receivable id.
 */
namespace SCM.WMS7.DTO.Api
{
    public class BillingRecStatementDetailAPI
    {
        public string STATEMENT_ID { get; set; }
        public string RECEIVABLE_ID { get; set; }
    }
}
