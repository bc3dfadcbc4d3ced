/*
 * Holds one serial number line of an inventory transfer, keyed by TRANSFER_ID, with a nullable
 * LINE_ID and a non-nullable ORDER_LINE_ID that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InventoryTransferSerialEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string TRANSFER_ID { get; set; }
        public System.DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOC { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SERIAL_FROM { get; set; }
        public string SERIAL_NO { get; set; }
        public string SERIAL_QR_CODE { get; set; }
        /// <summary>
        /// SERIAL_STATUS is an int here, while LFImportInvSerialDTO holds it as a string.
        /// </summary>
        public int SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
