/*
 * Collects the parties of one receipt (carrier, customer and vendor, each by id and name) with a
 * trade partner id, an appointment flag and an update stamp.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptTradePartnerQueryDto
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// A string rather than a bool, so it carries whatever text is stored and is null when
        /// unset.
        /// </summary>
        public string IS_APPOINTMENT { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TRADE_PARTNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
