/*
 * Holds a single row, not a collection: carrier id, carrier name, handover id.
 */
namespace SCM.WMS7.DTO.Common
{
    public class CarrierHandoverList
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string HANDOVER_ID { get; set; }
    }
}
