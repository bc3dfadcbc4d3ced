/*
 * Flattens one stockup detail row into customer, door, stop, order, SKU and pack fields. Only
 * PACK_QTY is numeric, and it is nullable, so an unknown pack size stays null rather than 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingStockupDetailLotSkuDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DOOR { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STOP { get; set; }
        public string UOM_ID { get; set; }
    }
}
