/*
 * Holds a VAS order ID, a SKU ID and a TO_LPN_ID, all strings that stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasFinishDetailGrpLpnSkuQueryDTO
    {
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
