/*
 * Names a count line by InvCountId and a nullable LineId, with a LotAttributeDTO and a nullable
 * Qty.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QUARETOR
{
    public class ShelfLifeInvCountRequestDTO
    {
        public string InvCountId { get; set; }
        public decimal? LineId { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO Lot { get; set; }
        public decimal? Qty { get; set; }
    }
}
