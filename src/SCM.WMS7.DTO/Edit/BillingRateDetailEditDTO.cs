namespace SCM.WMS7.DTO.Edit
{
    public class BillingRateDetailEditDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string GROUP_VALUE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
