namespace SCM.WMS7.DTO.Query
{
    public class BillingPayableQueryDTO
    {
        public string PAYABLE_ID { get; set; }
    }
}
