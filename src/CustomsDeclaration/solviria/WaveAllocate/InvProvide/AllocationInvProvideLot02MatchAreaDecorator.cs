/*
 * Narrows a wrapped provider's inventory to records whose LOT_ATTR02 equals, ignoring case, the
 * area ID of the record's location. Records with an empty LOT_ATTR02, or whose location has no
 * area, are dropped.
 */
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    /// <summary>
    /// 调拨库存:只返回LOT_ATTR02与库位所属区域一致的库存
    /// </summary>
    public class AllocationInvProvideLot02MatchAreaDecorator : AllocationInvProvideDecorator
    {
        private CacheLocationData locationData;

        public AllocationInvProvideLot02MatchAreaDecorator(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            // With no wrapped provider there is nothing to filter, so an empty list is returned
            // instead of throwing.
            if (provide == null) return new List<vinventory>();

            return
                provide.GetInvs(skuIds).Where(n =>
                {
                    if (string.IsNullOrEmpty(n.LOT_ATTR02))
                    {
                        return false;
                    }

                    // GetArea takes no location, so it depends on the Register call just before
                    // it; keep the two in this order.
                    locationData.Register(n.LOC);
                    var area = locationData.GetArea();
                    if (area == null)
                    {
                        return false;
                    }

                    return n.LOT_ATTR02.Equals(area.AREA_ID, StringComparison.OrdinalIgnoreCase);
                }).ToList();
        }
    }
}
