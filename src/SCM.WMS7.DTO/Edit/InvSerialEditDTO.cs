using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvSerialEditDTO
    {
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_FROM { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SERIAL_UDF10 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
