/*
 * Describes the stockup of one SKU on a shipping order at a location and lot, with stockup, picked
 * and unpicked quantities as separate nullable decimals and two unit ids, EA_UOM_ID and UOM_ID.
 * Nothing here derives UNPICKED_QTY from the other quantities, and IsCompleted is a plain settable
 * flag that defaults to false.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.DO
{
    public class ShippingOrderSkuStockupDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public string EA_UOM_ID { get; set; }
        public string LOC { get; set; }
        public LotAttributeEditDTO LOT { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string UOM_ID { get; set; }
        public bool IsCompleted { get; set; }
        public decimal? UNPICKED_QTY { get; set; }
    }
}
