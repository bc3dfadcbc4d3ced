/*
 * Holds the values of one SKU_PIECE_LOC_OPTIMIZE_ADJ_ID record: an ABC date window, a rule id,
 * AREA_ID and ZONE_ID, a class and a status, with no logic.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuPieceLocOptimizeAdjEditDTO
    {
        /// <summary>
        /// Both window dates are nullable, and nothing here checks that the start precedes the end.
        /// </summary>
        public DateTime? ABC_ANALYSIS_END_DATE { get; set; }
        public DateTime? ABC_ANALYSIS_START_DATE { get; set; }
        public string ABC_RULE_ID { get; set; }
        public string AREA_ID { get; set; }
        /// <summary>
        /// EXECUTE_STATUS is a plain int, so it reads 0 when unset.
        /// </summary>
        public int EXECUTE_STATUS { get; set; }
        public string ZONE_ID { get; set; }
        public string SKU_CLASS { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
    }
}
