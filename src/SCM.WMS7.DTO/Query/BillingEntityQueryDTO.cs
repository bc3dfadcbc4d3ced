using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The billing_entity row as the UI edits and lists it (registered against billing_entity with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BillingEntityQueryDTO
    {
        public string BILLING_ENTITY_ID { get; set; }
        public string BILLING_ENTITY_NAME { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
