namespace SCM.WMS7.DTO.Edit
{
    public class BillingRecStatementEditDTO
    {
        public string BILLING_OBJECT_NAME { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
