/*
 * Extends the provider chain with a separate provider that answers GetAllocateInvDatas no matter
 * which link handled GetInvs. When no provider is set, it returns an empty list.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public abstract class ShippingOrderDetailInvProvideChain : InvProvideChain
    {
        protected IShippingOrderDetailInvProvide provide;

        protected ShippingOrderDetailInvProvideChain(CacheShippingOrderRelatedData relatedData) : base(relatedData)
        {

        }

        public override List<AllocateInvData> GetAllocateInvDatas(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            // Ignores isHandle and next: allocation data always comes from provide.
            if (provide != null)
            {
                return provide.GetAllocateInvDatas(invs);
            }
            return new List<AllocateInvData>();
        }

        public void SetProvide(IShippingOrderDetailInvProvide provide)
        {
            this.provide = provide;
        }
    }
}
