/*
 * Holds one detail line of a piece-location optimize adjustment. SKU_PIECE_LOC_OPTIMIZE_ADJ_ID
 * matches the property on SkuPieceLocOptimizeAdjEditDTO by name only; nothing here fills it, so
 * callers copy it in.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuPieceLocOptimizeAdjDetEditDTO
    {
        public string ABC_ANALYSIS_LEVEL { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
    }
}
