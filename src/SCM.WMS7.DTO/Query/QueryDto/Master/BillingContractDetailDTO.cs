/*
 * One billing contract line linking CONTRACT_ID to RATE_ID per warehouse, with active and copy
 * flags and a nullable LINE_ID.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingContractDetailDTO
    {
        public string CONTRACT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_COPY { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
