/*
 * Carries one pick's container binding: customer, location, picked quantity, shipping container,
 * order, SKU, wave, pick and turnover case id. PICKED_QTY is nullable, and the strings stay null
 * until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingPickBindingContainerDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string LOC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string PICK_ID { get; set; }
        public string TURNOVER_CASE_ID { get; set; }
    }
}
