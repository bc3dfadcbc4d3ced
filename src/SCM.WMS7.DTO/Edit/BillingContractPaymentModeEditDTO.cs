namespace SCM.WMS7.DTO.Edit
{
    public class BillingContractPaymentModeEditDTO
    {
        public string CONTRACT_ID { get; set; }
        public string PAYMENT_MODE_ID { get; set; }
    }
}
