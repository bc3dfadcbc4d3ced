namespace SCM.WMS7.DTO.Query
{
    public class BillingRecStatementStatusQueryDTO
    {
        public string ORDER_ID { get; set; }
    }
}
