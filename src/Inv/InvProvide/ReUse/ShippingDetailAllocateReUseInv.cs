/*
 * Caches candidate inventory lists for one shipping order, keyed first by detail line id and then
 * by allocation rule detail, so repeated allocation passes can reuse a list instead of querying it
 * again. Init keeps the cache when it is called again with the same non-empty order id and starts
 * a fresh cache for any other id. Init must run before AddInvs or GetInvs, because the dictionary
 * is created there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inv.InvProvide.ReUse
{
    public class ShippingDetailAllocateReUseInv : IShippingDetailAllocateReUseInv
    {
        string shippingOrderId;

        /// <summary>
        /// Outer key is the detail LINE_ID; inner key is the rule detail object, compared by its
        /// own equality.
        /// </summary>
        Dictionary<decimal, Dictionary <allocate_rule_detail,List<vinventory>>> cacheInvs;
        public void Init(string shippingOrderId)
        {
            // A null or empty id, or a different order, falls through and discards every cached
            // list.
            if (!String.IsNullOrEmpty(this.shippingOrderId) &&  this.shippingOrderId == shippingOrderId)
            {
                return;
            }
            this.shippingOrderId = shippingOrderId;
            cacheInvs = new Dictionary<decimal, Dictionary <allocate_rule_detail,List<vinventory>>>();
        }

        public void AddInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail, List<vinventory> invs){
            if (!cacheInvs.ContainsKey(detail.LINE_ID))
            {
                cacheInvs.Add(detail.LINE_ID, new Dictionary<allocate_rule_detail, List<vinventory>>());
            } 
            // The first list stored for a line and rule is kept; later AddInvs calls for the same
            // pair are ignored.
            if (!cacheInvs[detail.LINE_ID].ContainsKey(ruleDetail))
            {
                // The list reference itself is stored, so changes a caller makes to that list
                // object also appear in later GetInvs results.
                cacheInvs[detail.LINE_ID].Add(ruleDetail, invs);
            }
        }

        public List<vinventory> GetInvs(allocate_rule_detail ruleDetail, shipping_order_detail detail)
        {
            if (!cacheInvs.ContainsKey(detail.LINE_ID))
            {
                // A miss returns a new empty list rather than null.
                return new List<vinventory>();
            }
            if (!cacheInvs[detail.LINE_ID].ContainsKey(ruleDetail))
            {
                return new List<vinventory>();
            }
            return cacheInvs[detail.LINE_ID][ruleDetail] ;
        }
    }
}
