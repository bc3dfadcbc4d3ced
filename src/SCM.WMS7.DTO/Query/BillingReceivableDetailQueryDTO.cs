namespace SCM.WMS7.DTO.Query
{
    public class BillingReceivableDetailQueryDTO
    {
        public string RECEIVABLE_ID { get; set; }
    }
}
