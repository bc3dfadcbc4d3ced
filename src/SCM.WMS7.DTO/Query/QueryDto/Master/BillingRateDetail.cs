namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateDetail
    {
        public string CHARGE_ID { get; set; }
        public string RATE_ID { get; set; }
    }
}
