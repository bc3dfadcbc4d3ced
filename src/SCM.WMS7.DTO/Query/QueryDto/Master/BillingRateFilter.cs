/*
 * Pairs a billing rate with a time frame id and name and a field id.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateFilter
    {
        public string FILED_ID { get; set; }
        public string RATE_ID { get; set; }
        public string TIME_FRAME_ID { get; set; }
        public string TIME_FRAME_NAME { get; set; }
    }
}
