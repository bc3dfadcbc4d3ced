/*
 * One putaway line of a disassembly order: its target location, LPN and case, the quantity, lot
 * and unit, and the status and category codes with their display names.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsDisassemblyPutawayDetailDto
    {
        public string DISASSEMBLY_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// An int code, while its readable text sits apart in PROCESS_STATUS_NAME; nothing here
        /// keeps the two in step.
        /// </summary>
        public int PROCESS_STATUS { get; set; }
        public string PT_STATUS_SC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME_CN { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UNIT_ID { get; set; }
        public string WH_ID { get; set; }
        public string ORDER_CATEGORY { get; set; }
        public string PROCESS_STATUS_NAME { get; set; }
        public string ORDER_CATEGORY_NAME { get; set; }
        /// <summary>
        /// ORDER_CATEGORY and INBOUND_TYPE are plain strings, so no set of allowed values is
        /// enforced here.
        /// </summary>
        public string INBOUND_TYPE { get; set; }
    }
}
