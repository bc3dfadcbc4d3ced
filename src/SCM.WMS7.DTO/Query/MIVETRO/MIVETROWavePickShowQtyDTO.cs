/*
 * Holds the quantities shown for a wave pick: case count, demand, LPN quantity and picked
 * quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickShowQtyDTO
    {
        public int CASE_COUNT { get; set; }
        public decimal? DEMAND_QTY { get; set; }
        public decimal? LPN_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
    }
}
