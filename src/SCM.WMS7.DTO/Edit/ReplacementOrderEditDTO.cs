/*
 * The header of a replacement order: its id and status, the logistics center, owner, customer and
 * carrier, the RCUSTOMER address fields, and the receipt and shipping order ids it refers to.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReplacementOrderEditDTO
    {
        public string LOGISTICS_CENTER { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        /// <summary>
        /// Nullable, so a status left out stays null instead of turning into the 0 a plain int
        /// would default to.
        /// </summary>
        public int? REPLACEMENT_ORDER_STATUS { get; set; }
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RCUSTOMER_ADDRESS { get; set; }
        public string RCUSTOMER_REF { get; set; }
        public string RCUSTOMER_ZIP { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
