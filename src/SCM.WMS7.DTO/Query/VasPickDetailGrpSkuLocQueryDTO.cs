/*
 * Holds allocated and picked quantities for one VAS order, SKU and location, together with an
 * IS_LOC value.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasPickDetailGrpSkuLocQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        /// <summary>
        /// IS_LOC is a long, not a bool, so it defaults to 0.
        /// </summary>
        public long IS_LOC { get; set; }
        public string LOC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
