namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateConstraint
    {
        public string RATE_ID { get; set; }
    }
}
