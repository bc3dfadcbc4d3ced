/*
 * Groups one owner's inventory rows by SKU so GetVinventories can look them up; SetVinventories
 * must be called first, or lookups throw.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public class DefaultSkuAssignInvProvide : ISkuAssignInvProvide
    {
        private Dictionary<string, List<vinventory>> skuInvs;
        public string OwnerId { get; private set; }

        public void SetVinventories(string ownerId, List<vinventory> invs)
        {
            this.OwnerId = ownerId;
            // Rows belonging to other owners are dropped here.
            this.skuInvs = invs
                .Where(n => n.OWNER_ID == ownerId)
                .GroupBy(n => n.SKU_ID)
                .ToDictionary(n => n.Key, n => n.ToList());
        }

        public List<vinventory> GetVinventories(string skuId)
        {
            if (skuInvs == null) { throw new ArgumentNullException("skuInvs"); }

            // An unknown SKU gets a fresh empty list; a known SKU gets the stored list itself.
            if (!skuInvs.ContainsKey(skuId)) { return new List<vinventory>(); }
            return skuInvs[skuId];
        }
    }
}
