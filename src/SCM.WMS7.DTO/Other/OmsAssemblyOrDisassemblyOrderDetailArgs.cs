/*
 * Carries one assembly or disassembly order line, keyed by owner, SKU and line id, with its
 * completed work quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OmsAssemblyOrDisassemblyOrderDetailArgs
    {
        public decimal? LineId { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public decimal? WorkCompleteQty { get; set; }
    }
}
