/*
 * Previews a replenishment by pairing FROM_ and TO_ inventory figures: inventory, allocated, hold,
 * picked, putaway and takeup quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReplenishmentPreViewWithInventoryEntity
    {
        public decimal? FROM_ALLOCATED_QTY { get; set; }
        public decimal? FROM_HOLD_QTY { get; set; }
        /// <summary>
        /// FROM_INV_QTY is the one non-nullable figure, so it reads 0 when unset while every other
        /// figure can be null.
        /// </summary>
        public decimal FROM_INV_QTY { get; set; }
        public decimal? FROM_PICKED_QTY { get; set; }
        public decimal? FROM_PUTAWAY_QTY { get; set; }
        public decimal? FROM_TAKEUP_QTY { get; set; }
        public decimal? TO_ALLOCATED_QTY { get; set; }
        public decimal? TO_HOLD_QTY { get; set; }
        public decimal? TO_INV_QTY { get; set; }
        public decimal? TO_PICKED_QTY { get; set; }
        public decimal? TO_PUTAWAY_QTY { get; set; }
        public decimal? TO_TAKEUP_QTY { get; set; }
    }
}
