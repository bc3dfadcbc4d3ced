/*
 * Ties one serial number to a transfer line, together with the lot, LPN, case, carton, owner,
 * vendor and date values that identify the stock. ORDER_LINE_ID is a non-nullable decimal and
 * reads as 0 if never set.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class InventoryTransferSerialQueryDTO
    {
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string KEY_LOT { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string TRANSFER_ID { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
