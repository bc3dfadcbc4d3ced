/*
 * Narrows the wrapped provider's inventory to rows whose location usage is QYFH when at least one
 * such row exists. Otherwise every row is returned unchanged.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    /// <summary>
    /// 优先使用全程复核类型库位的库存
    /// </summary>
    public class AllocationInvProvideQYFHDecorator : AllocationInvProvideDecorator
    {
        private CacheLocationData locationData;
        public AllocationInvProvideQYFHDecorator(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            if (provide == null) { return new List<vinventory>(); }
            List<vinventory> invs = provide.GetInvs(skuIds);
            if (invs.Count == 0) { return invs; }

            List<vinventory> qyfhInvs = new List<vinventory>();
            foreach (vinventory inv in invs)
            {
                // Each row's LOC is registered in the shared location cache before its location is
                // read; a null location counts as not QYFH.
                locationData.Register(inv.LOC);
                if (locationData.GetLocation()?.LOC_USAGE_SC == "QYFH")
                {
                    qyfhInvs.Add(inv);
                }
            }

            if (qyfhInvs.Count > 0)
            {
                return qyfhInvs;
            }
            return invs;
        }
    }
}
