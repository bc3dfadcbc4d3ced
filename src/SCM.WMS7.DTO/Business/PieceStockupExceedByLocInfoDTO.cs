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
    }
}
