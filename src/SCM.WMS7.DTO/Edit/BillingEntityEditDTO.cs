namespace SCM.WMS7.DTO.Edit
{
    public class BillingEntityEditDTO
    {
        public string BILLING_ENTITY_ID { get; set; }
        public string BILLING_ENTITY_NAME { get; set; }
    }
}
