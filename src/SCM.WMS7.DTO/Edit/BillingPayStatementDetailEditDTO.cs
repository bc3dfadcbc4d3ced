namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayStatementDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string PAYABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
