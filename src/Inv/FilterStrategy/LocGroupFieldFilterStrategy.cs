/*
 * Groups inventory by the location group of each row's location, which it looks up through the
 * location cache.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public class LocGroupFieldFilterStrategy : GroupFieldFilterStrategy
    {
        private CacheLocationData locationData;

        public LocGroupFieldFilterStrategy(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        protected override List<GroupInv> Group(List<vinventory> invs)
        {
            return invs.GroupBy(n =>
            {
                // Register runs before GetLocation for each row. A null location or a missing
                // group gives the empty key, which the base filter never keeps.
                locationData.Register(n.LOC);
                return locationData.GetLocation()?.LOC_GROUP ?? string.Empty;
            }).Select(n => new GroupInv()
            {
                GroupKey = n.Key,
                Items = n.ToList()
            }).ToList();
        }
    }
}
