namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayableEditDTO
    {
        public string PAYABLE_ID { get; set; }
    }
}
