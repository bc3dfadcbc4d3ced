/*
 * Carries extra stock figures: quantity still to pick, pallet count, pick-bottoming and zero
 * quantities, and a receipt date, all nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInventoryQueryDTOEx
    {
        public decimal? NEED_PICKED_QTY { get; set; }
        public decimal? PALLET_QTY { get; set; }
        public decimal? PICK_BOTTOMING_QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public decimal? ZERO_QTY { get; set; }
    }
}
