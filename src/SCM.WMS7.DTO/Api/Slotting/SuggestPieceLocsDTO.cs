/*
 * Pairs an owner and a SKU with a location entity and a GuId string, so each suggestion carries
 * its full location record.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Slotting
{
    public class SuggestPieceLocsDTO
    {
        public string GuId { get; set; }
        public location Loc { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
    }
}
