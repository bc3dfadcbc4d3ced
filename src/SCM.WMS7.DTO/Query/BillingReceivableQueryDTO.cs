namespace SCM.WMS7.DTO.Query
{
    public class BillingReceivableQueryDTO
    {
        public string CURRENCY_SC { get; set; }
        public string RECEIVABLE_ID { get; set; }
    }
}
