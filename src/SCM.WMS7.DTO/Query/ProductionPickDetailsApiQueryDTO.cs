/*
 * One production pick detail line: SKU, owner, lot, location, LPN, SKU property and produce date,
 * with the allocated and picked quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ProductionPickDetailsApiQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// IS_LOC is an int rather than a string flag, so an unset value reads as 0.
        /// </summary>
        public int IS_LOC { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
