namespace SCM.WMS7.DTO.Other
{
    public class ImportMaintenanceTrackingDTO
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TRANCKING_FLAG { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
