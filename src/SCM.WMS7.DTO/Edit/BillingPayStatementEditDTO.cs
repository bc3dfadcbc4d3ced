namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayStatementEditDTO
    {
        public string BILLING_OBJECT_NAME { get; set; }
        public string STATEMENT_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
