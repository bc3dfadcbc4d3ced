/*
 * Carries one billing rate header row as plain strings, including its last-update timestamp, with
 * no logic of its own.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateData
    {
        public string COMPANY_ID { get; set; }
        public string CONTRACT_ID { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        public string LAST_UPDATED_DTTM { get; set; }
        public string RATE_ID { get; set; }
        public string STATUS { get; set; }
        public string WH_ID { get; set; }
    }
}
