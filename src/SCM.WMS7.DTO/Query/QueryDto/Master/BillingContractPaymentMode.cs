namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingContractPaymentMode
    {
        public string CONTRACT_ID { get; set; }
        public string PAYMENT_MODE { get; set; }
    }
}
