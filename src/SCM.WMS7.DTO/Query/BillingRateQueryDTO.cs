/*
 * Holds a rate header with its charge type, contract and status, and nests its tiers in
 * billingratedetail, which stays null until assigned.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingRateQueryDTO
    {
        public string CHARGE_TYPE_DESCR { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string RATE_ID { get; set; }
        public List<BillingRateDetailQueryDTO> billingratedetail { get; set; }
        public string CONTRACT_CLAUSSE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public decimal? STATUS { get; set; }
    }
}
