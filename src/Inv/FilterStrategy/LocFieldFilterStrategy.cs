/*
 * Groups inventory by location, so each location's rows are kept or dropped together; rows with no
 * location share a null key and are never kept.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public class LocFieldFilterStrategy : GroupFieldFilterStrategy
    {
        protected override List<GroupInv> Group(List<vinventory> invs)
        {
            return invs.GroupBy(n => n.LOC).Select(n => new GroupInv()
            {
                GroupKey = n.Key,
                Items = n.ToList()
            }).ToList();
        }
    }
}
