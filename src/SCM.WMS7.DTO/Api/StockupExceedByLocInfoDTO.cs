/*
 * Holds storage-level figures for one owner's SKU (inventory, available, stockup and unconfirmed
 * replenishment) next to a per-location list of piece exceed records. STORAGE_AVAILABLE_QTY and
 * STORAGE_STOCKUP_QTY default to 0, while the other two may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class StockupExceedByLocInfoDTO
    {
        public string OWNER_ID { get; set; }
        public List<global::SCM.WMS7.DTO.Business.PieceStockupExceedByLocInfoDTO> PIECE_EXCEED_INFO_LIST { get; set; }
        public string SKU_ID { get; set; }
        public decimal STORAGE_AVAILABLE_QTY { get; set; }
        public decimal? STORAGE_INV_QTY { get; set; }
        public decimal? STORAGE_REPLENISHMENT_UNCONFIRM_QTY { get; set; }
        public decimal STORAGE_STOCKUP_QTY { get; set; }
    }
}
