/*
 * Holds one delivery request from a vendor for a SKU into a warehouse. It carries send, audit and
 * delivery dates, the quantity, a rejection reason, and who created and changed it.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DeliveryRequestQueryDTO
    {
        public DateTime? APPOINTMENT_SEND_DATE { get; set; }
        public string AUDITED_BY { get; set; }
        public DateTime? AUDITED_DATE { get; set; }
        /// <summary>
        /// CGHTQDID, CGHTZYID and JHMPSPCID are carried as opaque strings that nothing here reads.
        /// </summary>
        public string CGHTQDID { get; set; }
        public string CGHTZYID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal? CURRENT_SEND_QTY { get; set; }
        public DateTime? DELIVERED_DATE { get; set; }
        /// <summary>
        /// DELIVERY_REQUEST_STATUS is a non-nullable int, so an unset status reads 0 rather than
        /// null.
        /// </summary>
        public int DELIVERY_REQUEST_STATUS { get; set; }
        public string GUID { get; set; }
        public string INTERVAL_UOM { get; set; }
        public string JHMPSPCID { get; set; }
        public string PROJECT_NAME { get; set; }
        public string PURCHASE_BY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REJECTED_REASON { get; set; }
        public string SKU_ID { get; set; }
        public string SO_CONTRACT_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WH_ID { get; set; }
        public string WH_NAME { get; set; }
    }
}
