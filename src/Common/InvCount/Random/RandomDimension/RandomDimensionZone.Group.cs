/*
 * Splits count details into one group per zone. It loads LOC and ZONE_ID for the detail locations,
 * then groups those values in memory.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionZone : RandomDimensionBase
    {
        public RandomDimensionZone(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<List<inv_count_detail>> Group(List<inv_count_detail> details)
        {
            var result = new List<List<inv_count_detail>>();
            var locIds = details.Select(x => x.LOC).Distinct().ToList();
            // There is no zone filter, but details whose LOC has no location row still end up in
            // no group.
            var locations = repo.GetQueryableByQuery<location>(x => locIds.Contains(x.LOC), false);
            // Locations with a null ZONE_ID are gathered together into one group of their own.
            foreach (var v in locations.Select(x => new { x.LOC, x.ZONE_ID }).ToList().GroupBy(x => x.ZONE_ID))
            {
                var zoneLocIds = v.Select(x => x.LOC).ToList();
                var zoneDetails = details.Where(x => zoneLocIds.Contains(x.LOC)).ToList();
                result.Add(zoneDetails);
            }
            return result;
        }
    }
}
