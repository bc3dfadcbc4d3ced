/*
 * Loads stock through the allocation stock provider for the order lines' distinct SKUs, under the
 * owner of the first line. The lines and the provider come from Init, which must run first. An
 * empty line list does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class SkuInvPreLoadProcessor : IPreLoadProcessor
    {
        private List<shipping_order_detail> details;
        private IAllocationInvProvide provide;

        public void Init(IAllocationInvProvide provide, List<shipping_order_detail> details)
        {
            this.details = details;
            this.provide = provide;
        }

        public void PreLoad()
        {
            if (details.IsEmpty())
            {
                return;
            }
            var ownerId = details.FirstOrDefault().OWNER_ID;
            var skuIds = details.Select(s => s.SKU_ID).Distinct().ToList();
            // The provider must be initialised with the owner before GetInvs is called.
            provide.Init(ownerId);
            var invs = provide.GetInvs(skuIds);
        }
    }
}
