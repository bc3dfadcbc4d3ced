/*
 * Holds three string codes: BILLING_SERVICE_ID, CHARGE_TYPE_PSC and DATA_SOURCE_SC.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ServiceTypeQueryDTO
    {
        public string BILLING_SERVICE_ID { get; set; }
        public string CHARGE_TYPE_PSC { get; set; }
        public string DATA_SOURCE_SC { get; set; }
    }
}
