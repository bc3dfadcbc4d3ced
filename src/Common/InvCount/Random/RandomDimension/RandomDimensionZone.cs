/*
 * Groups count details by the zone of their location, giving one list per ZONE_ID.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.RandomDimension;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionZone : RandomDimensionBase
    {
        public RandomDimensionZone(IWmsWorkContext unity) : base(unity) { }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            // Reads each distinct location once from the repository, then groups the locations by
            // ZONE_ID.
            var zones = details.GroupBy(x => x.LOC)
                .Select(x => new
                {
                    LOC = x.Key,
                    ZONE_ID = repo.GetByID<location>(x.Key).ZONE_ID
                })
                .GroupBy(x => x.ZONE_ID)
                .ToList();

            // Each group rebuilds its list from the original details, so lines keep input order.
            // Example: lines at A, B, C, with A and C in one zone, give [A, C] and [B].
            return zones.Select(x =>
            {
                var zoneLocIds = x.Select(x => x.LOC).ToList();
                return details.Where(x => zoneLocIds.Contains(x.LOC)).ToList();
            }).ToList();
        }
    }
}
