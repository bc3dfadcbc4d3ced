/*
 * Extends ShippingStockupDetailQueryDTO with four fields; REQUEST_SHIP_DATE is non-nullable, so
 * when unset it reads as DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RZShippingStockupDetailQueryDTO : ShippingStockupDetailQueryDTO
    {
        public string PACK_LEVEL { get; set; }
        public DateTime REQUEST_SHIP_DATE { get; set; }
        public string SKU_UDF1 { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
