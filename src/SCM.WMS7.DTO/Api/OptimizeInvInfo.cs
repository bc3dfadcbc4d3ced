/*
 * Holds an inventory move type, a location category and groups, a zone string and two non-nullable
 * maximum location-used quantities, both defaulting to 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OptimizeInvInfo
    {
        public string InvMoveType { get; set; }
        public string LocCategory { get; set; }
        public List<string> LocGroups { get; set; }
        public decimal Optimize1MaxLocUsedQty { get; set; }
        public decimal Optimize2MaxLocUsedQty { get; set; }
        public string ZoneWithZone2MinPTLogical { get; set; }
    }
}
