/*
 * Ties one LPN, order and SKU to a list of PICK_IDS and a nullable SHIPPED_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.RF
{
    public class RailwayPlatformPickDTO
    {
        public string LPN_ID { get; set; }
        public List<string> PICK_IDS { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
