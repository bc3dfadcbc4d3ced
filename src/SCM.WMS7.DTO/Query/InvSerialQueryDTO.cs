namespace SCM.WMS7.DTO.Query
{
    public class InvSerialQueryDTO
    {
        public string SERIAL_FROM { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public int SERIAL_STATUS { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
