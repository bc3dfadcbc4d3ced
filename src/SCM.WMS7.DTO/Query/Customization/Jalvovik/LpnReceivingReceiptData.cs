/*
 * Holds one LPN's receipt state: expected, received and surplus quantities in bulk and pack, with
 * status and type codes beside their descriptions.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public class LpnReceivingReceiptData
    {
        public decimal? EXPECTED_BULK_QTY { get; set; }
        public decimal? EXPECTED_PACK_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        /// <summary>
        /// LINE_IDS is null until a caller assigns a list, so readers must check it before use.
        /// </summary>
        public List<decimal> LINE_IDS { get; set; }
        public string LPN_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// RECEIPT_STATUS_SC is an int that reads 0 when unset; its text sits separately in
        /// RECEIPT_STATUS_SC_DESCR.
        /// </summary>
        public int RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_STATUS_SC_DESCR { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string RECEIPT_TYPE_SC_DESCR { get; set; }
        public decimal? RECEIVED_BULK_QTY { get; set; }
        public decimal? RECEIVED_PACK_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public decimal? SURPLUS_RECEIVED_BULK_QTY { get; set; }
        public decimal? SURPLUS_RECEIVED_PACK_QTY { get; set; }
    }
}
