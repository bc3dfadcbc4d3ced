/*
 * One inventory row under an uncompleted replenishment, identified by owner, SKU, location, lot,
 * LPN and case.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UncompletedReplenishmentInvDTO
    {
        public decimal? INV_QTY { get; set; }
        /// <summary>
        /// Unlike INV_QTY this is non-nullable, so a missing value reads as 0 and never as null.
        /// </summary>
        public decimal UNCOMPLETED_AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
