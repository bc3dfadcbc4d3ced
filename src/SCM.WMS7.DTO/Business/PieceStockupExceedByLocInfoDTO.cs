using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Business
{
    public class PieceStockupExceedByLocInfoDTO
    {
        public string LOC { get; set; }
        public decimal? PIECE_AVAILABLE_QTY { get; set; }
        public decimal? PIECE_INV_QTY { get; set; }
        public decimal? PIECE_REPLENISHMENT_UNCONFIRM_QTY { get; set; }
        public decimal? PIECE_STOCKUP_QTY { get; set; }
        public decimal? PIECE_STOCKUP_TASK_QTY { get; set; }

        /// <summary>The location's available quantity (PIECE_AVAILABLE_QTY, null as 0).</summary>
        public decimal AVAILABLE_QTY => PIECE_AVAILABLE_QTY ?? 0;

        /// <summary>The quantity already stocked up from the location (PIECE_STOCKUP_QTY, null as 0).</summary>
        public decimal STOCKUP_QTY => PIECE_STOCKUP_QTY ?? 0;

        /// <summary>The unconfirmed replenishment into the location (PIECE_REPLENISHMENT_UNCONFIRM_QTY, null as 0).</summary>
        public decimal STORAGE_REPLENISHMENT_UNCONFIRM_QTY => PIECE_REPLENISHMENT_UNCONFIRM_QTY ?? 0;

        /// <summary>How far the stock-up exceeds what the location has and gets by replenishment (never below 0).</summary>
        public decimal EXCEED_STOCKUP_QTY => Math.Max(0, STOCKUP_QTY - AVAILABLE_QTY - STORAGE_REPLENISHMENT_UNCONFIRM_QTY);
    }
}
