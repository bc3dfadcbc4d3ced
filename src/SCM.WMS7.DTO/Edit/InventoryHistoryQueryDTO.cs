using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InventoryHistoryQueryDTO
    {
        public string BILLING_ENTITY_ID { get; set; }
        public decimal CASE_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string INV_DAY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string IS_BILLING { get; set; }
        public string LOT_ATTR02 { get; set; }
        public decimal LPN_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_GEN_MODE { get; set; }
        public string VENDOR_ID { get; set; }
        public string CARRIER_ID { get; set; }
        public string GUID { get; set; }
        public string IVNTRY_HIS_ID { get; set; }
    }
}
