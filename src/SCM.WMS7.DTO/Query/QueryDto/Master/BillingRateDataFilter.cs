namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateDataFilter
    {
        public string CONTRACT_ID { get; set; }
        public string RATE_ID { get; set; }
    }
}
