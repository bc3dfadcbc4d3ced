namespace SCM.WMS7.DTO.Edit
{
    public class BillingPriceMethodEditDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string GROUP_FILED { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_CONSTRAINT_FIELD { get; set; }
        public string STATISTICAL_MODE_SC { get; set; }
        public string VALUE_TABLE { get; set; }
        public string WH_ID { get; set; }
    }
}
