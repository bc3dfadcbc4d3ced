namespace SCM.WMS7.DTO.Query
{
    public class LpnDetailListQueryDTO
    {
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SAP_LOT_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string RECEIPT_EXTERNAL_ID { get; set; }
    }
}
