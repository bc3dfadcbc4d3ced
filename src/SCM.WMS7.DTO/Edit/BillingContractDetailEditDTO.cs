namespace SCM.WMS7.DTO.Edit
{
    public class BillingContractDetailEditDTO
    {
        public string CONTRACT_ID { get; set; }
        public string RATE_ID { get; set; }
    }
}
