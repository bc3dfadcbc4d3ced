/*
 * Carries one review scan for an order: carrier, equipment, owner, pick, SKU, target LPN, serial
 * data, load flags and quantities as plain properties.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingReviewApiEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string IS_LOAD { get; set; }
        public string IS_SERIAL { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        /// <summary>
        /// REVIEWED_QTY is the only non-nullable quantity, so it reads 0 when not sent; the other
        /// quantities read null.
        /// </summary>
        public decimal REVIEWED_QTY { get; set; }
        public decimal? SERIAL_LOAD_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public decimal? GENERAL_LOAD_QTY { get; set; }
    }
}
