/*
 * Collects summary figures for waves and orders: whole-number wave and order counts beside
 * nullable decimal quantities for review, allocation, picking and printing.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SumModel
    {
        /// <summary>
        /// Non-nullable unlike its siblings, so it reads 0 when unset.
        /// </summary>
        public decimal CancelQty { get; set; }
        public decimal? DiseaseQty { get; set; }
        public decimal? ReviewQty { get; set; }
        public int TotalOrderQty { get; set; }
        public decimal? UnAllocateQty { get; set; }
        public decimal? UnPickedQty { get; set; }
        public decimal? UnReviewQty { get; set; }
        public decimal? WaveOrderPrintQty { get; set; }
        public decimal? WaveOrderQty { get; set; }
        public int WaveQty { get; set; }
        public decimal? WaveShipmentPrintQty { get; set; }
        public decimal? WaveShipmentQty { get; set; }
    }
}
