// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class AttachmentInfoEditDTO
    {
        public string ATTACHMENT_NAME { get; set; }
        public string FILE_PATH { get; set; }
        public string FROM_SYS { get; set; }
        public string MODULE_NAME { get; set; }
        public string BUS_ORDER_ID { get; set; }
        public string RELATED_GUID { get; set; }
        public string STATUS { get; set; }
        public string GUID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string RELATED_ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string RELATED_KEY { get; set; }
        public string RELATED_TYPE { get; set; }
        public string WH_ID { get; set; }
        public string ATTACHMENT_TYPE { get; set; }
        public string ATTACHMENT_FORMAT { get; set; }
        public string TT_ID { get; set; }
    }
}
