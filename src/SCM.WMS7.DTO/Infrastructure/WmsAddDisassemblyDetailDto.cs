/*
 * Input for adding one detail line to a disassembly order: SKU, unit, location, case, lot and both
 * quantities.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsAddDisassemblyDetailDto
    {
        public decimal? ActualQty { get; set; }
        public string CaseId { get; set; }
        public string DisassemblyOrderId { get; set; }
        public decimal? DisassemblyQty { get; set; }
        public string Loc { get; set; }
        public object Lot { get; set; }
        /// <summary>
        /// Holds the lpn model entity itself rather than an id string.
        /// </summary>
        public lpn Lpn { get; set; }
        public string SkuId { get; set; }
        public string UnitId { get; set; }
    }
}
