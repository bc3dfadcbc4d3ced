/*
 * Holds one slotting adjustment's AREA_ID and ZONE_ID scope, reason, status, external id and
 * source analysis id, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SlottingAdjEditDTO
    {
        public string AREA_ID { get; set; }
        public string SLOTTING_ADJ_ID { get; set; }
        public string SLOTTING_ADJ_REASON { get; set; }
        public int SLOTTING_ADJ_STATUS { get; set; }
        public string SLOTTING_EXTERNAL_ID { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// SKU_COUNT is a non-nullable decimal taken as given. Nothing here counts detail lines, so
        /// it can differ from them.
        /// </summary>
        public decimal SKU_COUNT { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
    }
}
