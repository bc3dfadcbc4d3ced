/*
 * Identifies one stockup pick: location, owner, SKU, pack, unit of measure and target LPN, all as
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class ShippingStockupPickInfo
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
