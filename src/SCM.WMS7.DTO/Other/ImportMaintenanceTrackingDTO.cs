/*
 * One import row for a tracking record: owner, SKU, customer, carrier, transport mode, ports,
 * addressee details, order references and a quantity.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ImportMaintenanceTrackingDTO
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// TRANCKING_FLAG keeps this spelling, and anything that binds by property name must use
        /// the same spelling.
        /// </summary>
        public string TRANCKING_FLAG { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string ADDRESSEE_ADDRESS { get; set; }
        public string ADDRESSEE_CONTACT { get; set; }
        public string ADDRESSEE_NAME { get; set; }
        public string ADDRESSEE_PHONE { get; set; }
        public string BORROW_APPLICANT { get; set; }
        public string DEST_PORT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORIGIN_ID { get; set; }
        public string RESPONSIBLE_PARTY { get; set; }
        public string SRC_PORT { get; set; }
        public string TRACKING_ID { get; set; }
        /// <summary>
        /// TRACKING_QTY is the only number here and is nullable; every other field is a string that
        /// starts null.
        /// </summary>
        public decimal? TRACKING_QTY { get; set; }
        public string TRACKING_TYPE_SC { get; set; }
    }
}
