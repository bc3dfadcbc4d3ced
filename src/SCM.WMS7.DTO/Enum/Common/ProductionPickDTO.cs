/*
 * Carries a location, an LPN and a TO_LPN_ID for an owner and a SKU, with a nullable picked
 * quantity and a list of order data that is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Common
{
    public class ProductionPickDTO
    {
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public List<ProductionPickOrderData> ORDER_DATAS { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
