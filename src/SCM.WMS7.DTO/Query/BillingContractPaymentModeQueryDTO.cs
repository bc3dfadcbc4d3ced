namespace SCM.WMS7.DTO.Query
{
    public class BillingContractPaymentModeQueryDTO
    {
        public string CONTRACT_ID { get; set; }
    }
}
