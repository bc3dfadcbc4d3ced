namespace SCM.WMS7.DTO.Query
{
    public class BillingPayStatementStatusQueryDTO
    {
        public string ORDER_ID { get; set; }
    }
}
