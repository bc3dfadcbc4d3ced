/*
 * Holds one LPN, order, owner and SKU with a nullable PACK_QTY and a nullable SHIPPED_QTY, kept
 * separately with no link between them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.RF
{
    public class RailwayPlatformPickDataDTO
    {
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
