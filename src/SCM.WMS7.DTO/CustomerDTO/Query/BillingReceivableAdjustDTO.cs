namespace SCM.WMS7.DTO.CustomerDTO.Query
{
    public class BillingReceivableAdjustDTO
    {
        public string RECEIVABLE_ID { get; set; }
    }
}
