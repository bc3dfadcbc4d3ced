namespace SCM.WMS7.DTO.Query
{
    public class BillingPayableDetailQueryDTO
    {
        public string PAYABLE_ID { get; set; }
    }
}
