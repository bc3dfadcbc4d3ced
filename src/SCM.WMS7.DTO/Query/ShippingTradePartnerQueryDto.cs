/*
 * Holds the trade partners of one shipping order: a carrier and a customer, each with a name,
 * reference, contact, phone, fax, email and full address, plus an appointment flag and update
 * audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingTradePartnerQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }

        // The columns of shipping_trade_partner that the DTO lacked (it is mapped onto the row or filled from it).
        public string CARRIER_ADDRESS { get; set; }
        public string CARRIER_CITY { get; set; }
        public string CARRIER_CONTACT { get; set; }
        public string CARRIER_COUNTRY { get; set; }
        public string CARRIER_COUNTY { get; set; }
        public string CARRIER_EMAIL { get; set; }
        public string CARRIER_FAX { get; set; }
        /// <summary>
        /// CARRIER_ID sits among the carrier fields, while CUSTOMER_ID is declared at the top next
        /// to the order id.
        /// </summary>
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARRIER_PHONE { get; set; }
        public string CARRIER_REF { get; set; }
        public string CARRIER_STATE { get; set; }
        public string CARRIER_ZIP { get; set; }
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_CITY { get; set; }
        public string CUSTOMER_CONTACT { get; set; }
        public string CUSTOMER_COUNTRY { get; set; }
        public string CUSTOMER_COUNTY { get; set; }
        public string CUSTOMER_EMAIL { get; set; }
        public string CUSTOMER_FAX { get; set; }
        public string CUSTOMER_GROUP { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_PHONE { get; set; }
        public string CUSTOMER_REF { get; set; }
        public string CUSTOMER_STATE { get; set; }
        public string CUSTOMER_ZIP { get; set; }
        /// <summary>
        /// IS_APPOINTMENT is a string flag, not a bool, so callers compare its text.
        /// </summary>
        public string IS_APPOINTMENT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
