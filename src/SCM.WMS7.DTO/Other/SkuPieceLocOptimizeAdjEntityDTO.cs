/*
 * Carries a single string, SKU_PIECE_LOC_OPTIMIZE_ADJ_ID, null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SkuPieceLocOptimizeAdjEntityDTO
    {
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
    }
}
