namespace SCM.WMS7.DTO.Edit
{
    public class HandoverOrderEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CREATED_TYPE { get; set; }
        public string HANDOVER_ID { get; set; }
        public string HANDOVER_STATUS { get; set; }
    }
}
