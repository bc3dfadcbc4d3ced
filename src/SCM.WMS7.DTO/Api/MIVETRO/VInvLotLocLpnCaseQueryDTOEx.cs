/*
 * One inventory row per location, zone, owner, SKU and two lot attributes. It has nullable
 * inventory, available and replenishment task quantities, a nullable produce date and Z_UDF1. Any
 * quantity may be null, so sums over these rows must handle missing values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.MIVETRO
{
    public class VInvLotLocLpnCaseQueryDTOEx
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string ZONE_ID { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string Z_UDF1 { get; set; }
    }
}
