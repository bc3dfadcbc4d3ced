/*
 * Puts all the given stock into one group keyed "Empty". The input list itself is used as its
 * items, so the incoming order is kept.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group
{
    /// <summary>
    /// 不分组的分组器，所有库存归为一组
    /// </summary>
    public class EmptyAllocateInvGroup : IAllocateInvGroup
    {
        public List<GroupInv> Groups(List<vinventory> invs)
        {
            // An empty input still yields one group, with no items.
            return new List<GroupInv>()
            {
                new GroupInv()
                {
                    GroupKey = "Empty",
                    Items = invs
                }
            };
        }
    }
}
