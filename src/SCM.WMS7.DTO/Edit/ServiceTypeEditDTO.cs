using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The billing_service row as the UI edits and lists it (registered against billing_service with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ServiceTypeEditDTO
    {
        public string BILLING_SERVICE_ID { get; set; }
        public string CHARGE_TYPE_PSC { get; set; }
        public string DATA_SOURCE_SC { get; set; }
    }
}
