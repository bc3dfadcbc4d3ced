/*
 * Summarizes a wave's pick tasks as nullable allocated, picked, reviewed and shipped totals.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WavePickTaskSummaryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
    }
}
