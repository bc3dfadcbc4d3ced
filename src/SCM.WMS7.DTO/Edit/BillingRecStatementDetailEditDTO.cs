namespace SCM.WMS7.DTO.Edit
{
    public class BillingRecStatementDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string RECEIVABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
