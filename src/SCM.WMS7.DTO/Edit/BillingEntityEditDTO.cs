/*
 * A billing entity for one warehouse as edited, with audit fields; the dates are nullable and stay
 * null when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BillingEntityEditDTO
    {
        public string BILLING_ENTITY_ID { get; set; }
        public string BILLING_ENTITY_NAME { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
