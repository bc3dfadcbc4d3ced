/*
 * Puts all rows into a single group with an empty key, passing the same list object as that
 * group's items.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    public class EmptyInvGroup : InvGroupBase
    {
        protected override List<GroupInv> ToGroup(List<vinventory> invs)
        {
            return new List<GroupInv>
            {
                new GroupInv
                {
                    GroupKey = string.Empty,
                    Items = invs,
                }
            };
        }
    }
}
