/*
 * Describes a piece location for slotting: its zone, its ABC and usage codes, and nullable
 * quantities for inventory and allocation at that location, in storage and in total.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Slotting
{
    public class SlottingPieceLocDTO
    {
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string ZONE_ID { get; set; }
        public decimal? LOC_ALLOCATED_QTY { get; set; }
        public decimal? LOC_INV_QTY { get; set; }
        public decimal? STORAGE_LOC_INV_QTY { get; set; }
        public decimal? TOTAL_INV_QTY { get; set; }
    }
}
