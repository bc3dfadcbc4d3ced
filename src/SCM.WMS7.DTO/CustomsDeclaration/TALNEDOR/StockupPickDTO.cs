/*
 * Identifies one order line by OrderId and a nullable decimal LineId.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR
{
    public class StockupPickDTO
    {
        public decimal? LineId { get; set; }
        public string OrderId { get; set; }
    }
}
