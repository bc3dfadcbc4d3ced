/*
 * Adds bulk preloading to the load-order cache. Fill has the base query orders and detail lines
 * for many order ids into the caller's lists, then indexes them by LOAD_ID. Register then hands
 * the rows for the registered id to SetData, so the lazy getters need no query. Ids outside the
 * batch pass null, which leaves the base to query on demand.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLoadOrderRelatedData : LoadOrderRelatedData
    {

        public CacheLoadOrderRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        private Dictionary<string, load_order> orders;
        private Dictionary<string, List<load_order_detail>> allDetails;

        public override void Register(string orderId)
        {
            base.Register(orderId);

            if (!IsRegistered)
                return;

            load_order order = null;
            List<load_order_detail> details = null;

            if (orders != null)
            {
                orders.TryGetValue(orderId, out order);
            }

            if (allDetails != null)
            {
                allDetails.TryGetValue(orderId, out details);
            }

            SetData(order, details);
        }

        /// <summary>
        /// Hides rather than overrides the base Fill, so a call through a base-typed reference
        /// builds no index.
        /// </summary>
        public void Fill(List<string> orderIds, List<load_order> orders=null, List<load_order_detail> details=null) 
        {
            base.Fill(orderIds, orders, details);

            if (!orders.IsEmpty())
            {
                // ToDictionary throws on a repeated LOAD_ID, and a later Fill replaces this index
                // rather than merging with it.
                this.orders = orders.ToDictionary(t => t.LOAD_ID, v => v);
            }

            if (!details.IsEmpty())
            {
                this.allDetails = details.GroupBy(g => g.LOAD_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
        }
    }
}
