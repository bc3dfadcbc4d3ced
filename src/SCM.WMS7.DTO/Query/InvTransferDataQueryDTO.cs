using System;
namespace SCM.WMS7.DTO.Query
{
    public class InvTransferDataQueryDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string GUID { get; set; }
        public string IS_SHELF_LIFE { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public string SHELF_LIFE_TYPE_SC { get; set; }
        public string SKU_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string LPN_REMARK { get; set; }
    }
}
