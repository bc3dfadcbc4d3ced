namespace SCM.WMS7.DTO.Query
{
    public class BillingRateQueryDTO
    {
        public string CHARGE_TYPE_DESCR { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string RATE_ID { get; set; }
        public List<BillingRateDetailQueryDTO> billingratedetail { get; set; }
    }
}
