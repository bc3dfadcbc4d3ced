namespace SCM.WMS7.DTO.Api
{
    public class BillingPayStatementDetailAPI
    {
        public string STATEMENT_ID { get; set; }
    }
}
