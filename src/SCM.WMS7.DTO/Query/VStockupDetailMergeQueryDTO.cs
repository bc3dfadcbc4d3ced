/*
 * Holds one merged stock-up line that ties a shipping order and SKU to a source LOC, a target
 * TO_LPN_ID and a logical pick location. STOCKUP_QTY, TO_STOCKUP_QTY, PACK_QTY and LINE_ID are
 * nullable and stay null when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VStockupDetailMergeQueryDTO
    {
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string TO_LPN_ID { get; set; }
        public decimal? TO_STOCKUP_QTY { get; set; }
    }
}
